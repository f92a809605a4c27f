using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A network connection to a share (\\host\share) made with given credentials, so that later
    /// calls to the host (service control, file copy) run as that user.
    /// </summary>
    public class WNetConnection
    {
        private const int RESOURCETYPE_DISK = 0x00000001;
        private const int CONNECT_TEMPORARY = 0x00000004;
        private const int NO_ERROR = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        private readonly string userName;
        private readonly string password;
        private readonly string remoteName;
        private bool connected;

        /// <param name="userName">account, domain\user or user</param>
        /// <param name="password">its password</param>
        /// <param name="remoteName">the share, e.g. \\host\ADMIN$</param>
        public WNetConnection(string userName, string password, string remoteName)
        {
            if (string.IsNullOrEmpty(remoteName))
            {
                throw new ArgumentNullException("remoteName");
            }
            this.userName = userName;
            this.password = password;
            this.remoteName = remoteName;
        }

        /// <summary>
        /// Connects to the share; throws a Win32Exception when the connection is refused.
        /// </summary>
        public void Connect()
        {
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpRemoteName = remoteName;

            int result = WNetAddConnection2(resource, password, userName, CONNECT_TEMPORARY);
            if (result != NO_ERROR)
            {
                throw new Win32Exception(result, "Connecting to " + remoteName + " failed.");
            }
            connected = true;
        }

        /// <summary>
        /// Closes the connection made by Connect, even with files still open on it.
        /// </summary>
        public void Disconnect()
        {
            if (!connected)
            {
                return;
            }
            int result = WNetCancelConnection2(remoteName, 0, true);
            connected = false;
            if (result != NO_ERROR)
            {
                throw new Win32Exception(result, "Disconnecting from " + remoteName + " failed.");
            }
        }
    }
}
