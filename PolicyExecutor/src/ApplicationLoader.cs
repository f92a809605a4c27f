/*
 * Starts programs on the interactive desktop of the user at the console from a process running as
 * SYSTEM. The private start method finds the console session and takes its user token. It
 * duplicates that token as a primary token, builds the user's environment block and calls
 * CreateProcessAsUser, then releases each handle it obtained. The two public start methods only
 * build the command line before calling it. NumberOfLoggedInUsers walks the session list on its
 * own, and IsRunningAsSystem tells callers whether the process runs as LocalSystem.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PolicyExecutor
{
    /// <summary>
    /// Starts programs in the session of the user logged on at the console, for activities that
    /// must run on the user's desktop while the agent runs as SYSTEM.
    /// </summary>
    public class ApplicationLoader
    {
        #region Structures

        /// <summary>
        /// Receives the handles and ids of the started process. The handles are closed before the
        /// start method returns, so only the ids stay meaningful to callers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// The layout must match the native Unicode STARTUPINFO field for field, and cb tells the
        /// API which size was passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public String lpReserved;
            public String lpDesktop;
            public String lpTitle;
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

        #endregion

        #region Win32 API Imports

        /// <summary>
        /// Raw values for the Win32 calls below; TokenPrimary with DuplicateTokenEx gives the kind
        /// of token CreateProcessAsUser accepts.
        /// </summary>
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint NORMAL_PRIORITY_CLASS = 0x20;
        private const uint CREATE_NEW_CONSOLE = 0x10;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        /// <summary>
        /// Session state of an active session; sessions in any other state are skipped when
        /// counting users.
        /// </summary>
        private const int WTS_ACTIVE = 0;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        /// <summary>
        /// Returns non-zero on success; the array it allocates must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern int WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int ImpersonationLevel, int TokenType, out IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        /// <summary>
        /// With lpApplicationName null, the program is the first token of lpCommandLine, which is
        /// why the program path gets quoted.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, String lpApplicationName, String lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandle, uint dwCreationFlags,
            IntPtr lpEnvironment, String lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hSnapshot);

        #endregion

        /// <summary>
        /// Starts exe with its arguments in the console user's session; false when there is no
        /// console user or the start fails.
        /// </summary>
        public static bool StartProcessAsLoggedOnUser_FromRunProgram(string strApplication, string strArguments, string strCurrentDirectory, out PROCESS_INFORMATION procInfo)
        {
            // Quoting keeps spaces in the path from splitting it: C:\Program Files\a.exe with
            // arguments -x gives "C:\Program Files\a.exe" -x.
            string strCommandLine = "\"" + strApplication + "\"";
            if (!string.IsNullOrEmpty(strArguments))
            {
                strCommandLine += " " + strArguments;
            }
            return startProcessAsLoggedOnUser(strCommandLine, strCurrentDirectory, out procInfo);
        }

        /// <summary>
        /// Starts a complete command line (program and arguments) in the console user's session.
        /// </summary>
        public static bool StartProcessAsLoggedOnUser_FromRunScript(string strCommandLine, out PROCESS_INFORMATION procInfo)
        {
            // A null current directory makes the new process use the caller's current directory.
            return startProcessAsLoggedOnUser(strCommandLine, null, out procInfo);
        }

        /// <summary>
        /// Counts the active sessions that have a user name.
        /// </summary>
        public static int NumberOfLoggedInUsers()
        {
            IntPtr ppSessionInfo = IntPtr.Zero;
            int count = 0;
            int users = 0;
            // Version must be 1; a zero return is a failure, reported as a Win32Exception with the
            // last error.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref ppSessionInfo, ref count) == 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Entries lie back to back, so the cursor advances by the managed size of one
                // entry, which must equal the native size.
                int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                long current = ppSessionInfo.ToInt64();
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(current), typeof(WTS_SESSION_INFO));
                    // The cursor moves before the state check so that skipped entries still
                    // advance it.
                    current += dataSize;
                    if (si.State != WTS_ACTIVE)
                    {
                        continue;
                    }
                    IntPtr buffer;
                    uint bytes;
                    // A session whose name query fails is not counted, and neither is an active
                    // session with an empty user name.
                    if (WTSQuerySessionInformation(IntPtr.Zero, si.SessionID, WTS_INFO_CLASS.WTSUserName, out buffer, out bytes))
                    {
                        // Read as ANSI, matching the import's default character set.
                        string strUser = Marshal.PtrToStringAnsi(buffer);
                        WTSFreeMemory(buffer);
                        if (!string.IsNullOrEmpty(strUser))
                        {
                            users++;
                        }
                    }
                }
            }
            finally
            {
                // Freed in finally so that an exception while walking the entries does not leak
                // the array.
                WTSFreeMemory(ppSessionInfo);
            }
            return users;
        }

        public static bool IsRunningAsSystem()
        {
            using (WindowsIdentity self = WindowsIdentity.GetCurrent())
            {
                // IsSystem is true only for the LocalSystem account.
                return self.IsSystem;
            }
        }

        private static bool startProcessAsLoggedOnUser(string strCommandLine, string strCurrentDirectory, out PROCESS_INFORMATION procInfo)
        {
            procInfo = new PROCESS_INFORMATION();
            uint sessionId = WTSGetActiveConsoleSessionId();
            // No session is attached to the console, so there is no user to start the program for.
            if (sessionId == INVALID_SESSION_ID)
            {
                return false;
            }

            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                // This call needs the TCB privilege, which SYSTEM holds; without it the call fails
                // and the start returns false.
                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    return false;
                }
                // The session token is duplicated as a primary token with full access, because
                // CreateProcessAsUser takes a primary token.
                if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    return false;
                }
                // Without a block, the process gets the caller's environment; resetting to zero
                // also keeps finally from destroying a block that was never made.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    environment = IntPtr.Zero;
                }

                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // The interactive desktop of the user's session.
                si.lpDesktop = @"winsta0\default";

                // CREATE_NEW_CONSOLE gives console programs their own window on the user's
                // desktop. The Unicode flag is required because CreateEnvironmentBlock builds a
                // Unicode block.
                uint flags = NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE;
                if (environment != IntPtr.Zero)
                {
                    flags |= CREATE_UNICODE_ENVIRONMENT;
                }
                bool bStarted = CreateProcessAsUser(primaryToken, null, strCommandLine, IntPtr.Zero, IntPtr.Zero, false,
                    flags, environment, strCurrentDirectory, ref si, out procInfo);
                // Both handles are closed at once: the caller gets only the ids, and the process
                // runs on without being waited for.
                if (bStarted)
                {
                    CloseHandle(procInfo.hThread);
                    CloseHandle(procInfo.hProcess);
                }
                return bStarted;
            }
            finally
            {
                // This cleanup runs on every return path, including the early false returns, and
                // frees only what was actually obtained.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                if (primaryToken != IntPtr.Zero)
                {
                    CloseHandle(primaryToken);
                }
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }
            }
        }
    }
}
