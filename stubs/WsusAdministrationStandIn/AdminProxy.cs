// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Connects to the update server of this machine.
    /// </summary>
    public class AdminProxy
    {
        /// <summary>
        /// The local server, on the port and protocol it is set up with.
        /// </summary>
        public static IUpdateServer GetUpdateServer()
        {
            UpdateServerData data;
            lock (UpdateServerData.Sync)
            {
                data = UpdateServerData.Current;
            }
            return GetUpdateServer("localhost", data.UseSsl, data.Port);
        }

        /// <summary>
        /// The server at that name and port; only this machine's server answers, and only on its
        /// own port and protocol.
        /// </summary>
        public static IUpdateServer GetUpdateServer(string serverName, bool useSecureConnection, int portNumber)
        {
            if (!IsThisMachine(serverName))
            {
                throw new WebException("Unable to connect to the update server " + serverName + ": no such server.");
            }
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                if (data.Port != portNumber || data.UseSsl != useSecureConnection)
                {
                    throw new WebException(string.Format("Unable to connect to the update server {0} on port {1} ({2}).",
                        serverName, portNumber, useSecureConnection ? "https" : "http"));
                }
            }
            return new LocalUpdateServer();
        }

        private static bool IsThisMachine(string serverName)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                return false;
            }
            if (string.Equals(serverName, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress address;
            if (!IPAddress.TryParse(serverName, out address))
            {
                return false;
            }
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.Equals(address))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
