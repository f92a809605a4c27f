/*
 * Logs off every session on the local machine through the Windows Terminal Services API.
 * LogOffAllUsers opens a server handle for Environment.MachineName, gets the session IDs from
 * GetSessionIDs, and logs each one off with waiting enabled. The handle is closed in a finally
 * block. GetSessionIDs copies the IDs out of the unmanaged array from WTSEnumerateSessions and
 * frees that array before returning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PolicyExecutor
{
    public class LogOffAllUsersHelper
    {
        #region DLL Imports
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);

        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(
        System.IntPtr hServer,
        int sessionId,
        WTS_INFO_CLASS wtsInfoClass,
        out System.IntPtr ppBuffer,
        out uint pBytesReturned);

        [DllImport("wtsapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] string pServerName);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSCloseServer")]
        static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern int WTSEnumerateSessions(
    System.IntPtr hServer,
    [MarshalAs(UnmanagedType.U4)] int Reserved,
    [MarshalAs(UnmanagedType.U4)] int Version,
    ref IntPtr ppSessionInfo,
    [MarshalAs(UnmanagedType.U4)] ref int pCount);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);
        #endregion DLL Imports

        #region Private Members

        /// <summary>
        /// Gets the session ids.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <returns></returns>
        internal static List<int> GetSessionIDs(IntPtr server)
        {
            List<int> sessions = new List<int>();
            IntPtr ppSessionInfo = IntPtr.Zero;
            int count = 0;
            // Reserved must be 0 and Version 1 for this call. A nonzero return means success, and
            // count then holds the number of WTS_SESSION_INFO entries at ppSessionInfo.
            int retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
            int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            Int64 listPointer = ppSessionInfo.ToInt64();

            if (retval != 0)
            {
                // Walks the array by pointer arithmetic. With count 3 and entry size s, entries
                // are read at base, base+s and base+2s.
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)listPointer, typeof(WTS_SESSION_INFO));
                    listPointer += new IntPtr(dataSize).ToInt64();

                    sessions.Add(si.SessionID);
                }

                // Freed only on success; each ID has already been copied into the managed list. On
                // failure the list comes back empty.
                WTSFreeMemory(ppSessionInfo);
            }

            return sessions;
        }
        #endregion Private Members

        #region Public Members
        /// <summary>
        /// Logoffs all users.
        /// </summary>
        public static void LogOffAllUsers()
        {
            IntPtr server = WTSOpenServer(Environment.MachineName);

            try
            {
                List<int> sessions = GetSessionIDs(server);

                // bWait true makes each call wait for that logoff to finish before the next
                // session. Return values are ignored, so one failed logoff does not stop the loop.
                foreach (int session in sessions) WTSLogoffSession(server, session, true);
            }
            finally
            {
                // Runs even if enumeration or a logoff throws, so the server handle is released.
                WTSCloseServer(server);
            }
        }
        #endregion
    }

}
