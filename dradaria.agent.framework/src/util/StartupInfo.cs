/*
 * Managed form of the Win32 STARTUPINFO structure, which a process-creation call reads to set up
 * the new process's window, console and standard handles.
 */
using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Sequential layout keeps the native field order, and CharSet.Unicode marshals the strings as
    /// wide strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// Must be set to the struct's size in bytes, for example from Marshal.SizeOf, before
        /// native code reads it.
        /// </summary>
        public uint cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;

        public uint dwX;

        public uint dwY;

        public uint dwXSize;

        public uint dwYSize;

        public uint dwXCountChars;

        public uint dwYCountChars;

        public uint dwFillAttribute;

        public uint dwFlags;

        public short wShowWindow;

        public short cbReserved2;

        public IntPtr lpReserved2;

        public IntPtr hStdInput;

        public IntPtr hStdOutput;

        public IntPtr hStdError;
    }
}
