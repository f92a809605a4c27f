/*
 * Keeps one shared IUpdateServer connection for the manager. UpdateServer first tries AdminProxy's
 * default server and then falls back to the IP and port from WSUSServerConfigData over a
 * non-secure connection. The Server property connects lazily and IsBusy treats any failure to
 * reach or query the server as busy. SetLastWSUSSyncTime uses a separate connection to copy the
 * last synchronization end time into DiscoveryConfig.
 */
using System;
using System.Net.Sockets;
using Microsoft.UpdateServices.Administration;
using System.ServiceProcess;
using dradaria.agent.framework;

namespace WSUSManager
{
    static class Wsus
    {
        private static IUpdateServer _Server = null ;
        private static readonly object _SyncTimeLock = new object();

        public static bool UpdateServer()
        {
            try
            {
                // A failed call leaves _Server as it was, so if both attempts fail, an earlier
                // connection is kept and the method still returns true.
                _Server = AdminProxy.GetUpdateServer();
            }
            catch (Exception e)
            {
                WsusCommandsManager.Logger.Error("Cannot get reference to Wsus Server, will try with entries from config file, exception = " + e.Message );

                try
                {
                    _Server = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);
                }
                catch (Exception e1)
                {
                    WsusCommandsManager.Logger.Error("Cannot get reference to Wsus Server,retry with entries from config file failed, exception = " + e1.Message );
                }
            }

            return (_Server != null);
        }

        public static IUpdateServer Server
        {
            get 
            {
                if (_Server == null)
                {
                   // Connects on first use; Server can still return null if both attempts fail, so
                   // callers such as WsusTree must cope with that.
                   UpdateServer();
                }

                return _Server;
            }
        }
        public static bool IsBusy()
        {
             if (_Server == null)
             {
                 UpdateServer();
                 if (_Server == null)
                    return true;
             }
            bool isBusy = false;
            try
            {
                IUpdateServerConfiguration config = _Server.GetConfiguration() ;
                UpdateServerConfigurationState state = config.GetUpdateServerConfigurationState();
                // Any state other than Available, such as while the server is being reconfigured,
                // counts as busy.
                isBusy = (state != UpdateServerConfigurationState.Available);
            }
            catch (Exception)
            {
                isBusy = true;
            }
            return isBusy;
        }
        public static void SetLastWSUSSyncTime()
        {
            try
            {
                // Opens its own connection from the configured IP and port rather than reusing
                // _Server.
                IUpdateServer server = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);
                ISubscription subscription = null;
                subscription = server.GetSubscription();
                ISynchronizationInfo info = subscription.GetLastSynchronizationInfo();
                DateTime backupTime = info.EndTime;
                // Locking a shared object serialises concurrent updates and saves of the config.
                lock (_SyncTimeLock)
                {
                    // EndTime is converted to local time before it is stored.
                    DiscoveryConfig.Instance.LastWSUSSyncTime = info.EndTime.ToLocalTime();
                    DiscoveryConfig.Instance.Save();
                } 
            }
            catch (Exception ex)
            {
                WsusCommandsManager.Logger.WarnFormat("SetLastWSUSSyncTime failed. Exception: {0}", ex);
            }
        }

    }
}
