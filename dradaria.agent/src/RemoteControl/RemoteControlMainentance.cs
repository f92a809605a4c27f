using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>
    /// Keeps the remote-control services of the agent in line with the server's RemoteSupportManager
    /// and VNC configuration: the settings (RCConfig, each item named by key1 after its RCConfig
    /// property) are stored, the remote-support service is configured and restarted while it is
    /// enabled, and the VNC service is started or stopped with its setting.
    /// </summary>
    public class RemoteControlMainentance
    {
        /// <summary>
        /// The service the remote-support install registers, and its package.
        /// </summary>
        private const string RSMWebServiceName = "RSMWebServer";
        private const string RSMPackage = "RSM.zip";

        private static readonly object instanceLock = new object();
        private static RemoteControlMainentance instance;

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RemoteControlMainentance)));

        private RemoteControlMainentance()
        {
        }

        public static RemoteControlMainentance Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new RemoteControlMainentance();
                    }
                    return instance;
                }
            }
        }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// Brings the services to the stored settings.
        /// </summary>
        public void Start()
        {
            this.IsStarted = true;
            this.ApplyRSM();
            this.ApplyVNC();
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("RemoteControlMainentance started (RSM {0}, VNC {1}).", RCConfig.Instance.RSMEnabled, RCConfig.Instance.VNCEnabled); }
        }

        public void Stop()
        {
            this.IsStarted = false;
            if (Logger.IsInfoEnabled) { Logger.Info("RemoteControlMainentance stopped."); }
        }

        public static void Cleanup()
        {
            lock (instanceLock)
            {
                instance = null;
            }
        }

        public void DealWithRSMConfigType(T_Config[] rsmConfigData)
        {
            if (StoreSettings(rsmConfigData) && this.IsStarted)
            {
                this.ApplyRSM();
            }
        }

        public void DealWithVNCConfigType(T_Config[] vncConfigData)
        {
            if (StoreSettings(vncConfigData) && this.IsStarted)
            {
                this.ApplyVNC();
            }
        }

        /// <summary>
        /// While enabled, installs the remote-support service from its package beside the agent
        /// program (RSM.zip) when it is not installed yet, the install writing its settings; an
        /// installed service gets the settings and is restarted.
        /// </summary>
        private void ApplyRSM()
        {
            if (!RCConfig.Instance.RSMEnabled)
            {
                return;
            }
            string message = null;
            bool applied = ServiceUtil.ServiceExists(RSMWebServiceName) ? NRMInterface.ApplyConfigAndServiceCheck() : new NRMInterface(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RSMPackage)).InstallNRM(out message);
            if (!applied && Logger.IsWarnEnabled) { Logger.WarnFormat("RemoteControlMainentance: the remote support service could not be installed or configured. {0}", message); }
        }

        private void ApplyVNC()
        {
            if (VNCInterface.VNCIsInstalling)
            {
                return;
            }
            if (RCConfig.Instance.VNCEnabled)
            {
                VNCInterface.StartService();
            }
            else
            {
                VNCInterface.StopService();
            }
        }

        /// <summary>
        /// Sets the RCConfig property named by each item's key1 to its first value and saves the
        /// file; returns true when a setting changed. Items naming no property are logged.
        /// </summary>
        private static bool StoreSettings(T_Config[] configData)
        {
            bool changed = false;
            RCConfig config = RCConfig.Instance;
            foreach (T_Config item in configData ?? new T_Config[0])
            {
                if (item == null || string.IsNullOrEmpty(item.key1))
                {
                    continue;
                }
                PropertyInfo property = typeof(RCConfig).GetProperty(item.key1, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite)
                {
                    if (Logger.IsDebugEnabled) { Logger.DebugFormat("RemoteControlMainentance: setting {0} is not used.", item.key1); }
                    continue;
                }
                string text = item.values != null && item.values.Length > 0 ? item.values[0] : null;
                object value = text == null ? null : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                if (!Equals(property.GetValue(config, null), value))
                {
                    property.SetValue(config, value, null);
                    changed = true;
                }
            }
            if (changed)
            {
                config.Save();
            }
            return changed;
        }
    }
}
