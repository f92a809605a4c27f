/*
 * Managed forms of Win32 types: security attributes, impersonation levels, token types and the
 * process information that a process-creation call fills in.
 */
using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Must be set to the struct's size in bytes.
        /// </summary>
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        /// <summary>
        /// Marshals as a four-byte Win32 BOOL, so the managed layout matches the native one.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bInheritHandle;

    }

    internal enum SECURITY_IMPERSONATION_LEVEL
    {

        /// <summary>
        /// Members keep the implicit values 0 to 3, which match the native enum.
        /// </summary>
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    internal enum TOKEN_TYPE
    {
        /// <summary>
        /// Values start at 1, as in the native enum, so 0 is not a valid token type.
        /// </summary>
        TokenPrimary = 1,
        TokenImpersonation = 2
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}
