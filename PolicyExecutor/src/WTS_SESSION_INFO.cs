using System;
using System.Runtime.InteropServices;

namespace PolicyExecutor
{
    /// <summary>
    /// One record of the array WTSEnumerateSessions returns (wtsapi32). State holds a
    /// WTS_CONNECTSTATE_CLASS value; 0 is an active session.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_SESSION_INFO
    {
        public int SessionID;

        [MarshalAs(UnmanagedType.LPStr)]
        public String pWinStationName;

        public int State;
    }
}
