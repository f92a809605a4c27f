using System;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Hands configuration values received from the server to the appliance configuration and to
    /// the components that registered for them.
    /// </summary>
    public static class AgentConfigManager
    {
        /// <summary>
        /// Called with the key and the new value (null when the value is a structure, such as
        /// "ProbeList", that the listener reads from the configuration itself).
        /// </summary>
        public delegate void ConfigItemHandler(string key, string value);

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(AgentConfigManager)));

        private static readonly Dictionary<string, ConfigItemHandler> handlers = new Dictionary<string, ConfigItemHandler>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers a listener for one configuration key; a key may have many listeners.
        /// </summary>
        public static void RegisterConfigItem(string key, ConfigItemHandler handler)
        {
            lock (handlers)
            {
                ConfigItemHandler current;
                handlers.TryGetValue(key, out current);
                handlers[key] = (ConfigItemHandler)Delegate.Combine(current, handler);
            }
        }

        /// <summary>
        /// Tells every listener of key about its new value. A failing listener is logged and does
        /// not keep the others from being called.
        /// </summary>
        public static void NotifyConfigValue(string key, string value)
        {
            ConfigItemHandler current;
            lock (handlers)
            {
                handlers.TryGetValue(key, out current);
            }
            if (current == null)
            {
                return;
            }

            foreach (ConfigItemHandler handler in current.GetInvocationList())
            {
                try
                {
                    handler(key, value);
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("NotifyConfigValue: listener of {0} failed.", key), e);
                }
            }
        }

        /// <summary>
        /// Stores the appliance settings sent by the server: every key that names an
        /// ApplianceConfig item sets it, the file is saved once, and then the listeners of every
        /// key are notified.
        /// </summary>
        public static void UpdateApplianceConfig(T_ConfigValue[] configValues)
        {
            if (configValues == null)
            {
                return;
            }

            ApplianceConfig config = ApplianceConfig.Instance;
            foreach (T_ConfigValue configValue in configValues)
            {
                if (configValue == null || string.IsNullOrEmpty(configValue.pKey))
                {
                    continue;
                }
                try
                {
                    if (!config.SetItemText(configValue.pKey, configValue.pValue) && Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("UpdateApplianceConfig: {0} is not an appliance setting.", configValue.pKey);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("UpdateApplianceConfig: bad value '{0}' for {1}.", configValue.pValue, configValue.pKey), e);
                }
            }
            config.Save();

            foreach (T_ConfigValue configValue in configValues)
            {
                if (configValue != null && !string.IsNullOrEmpty(configValue.pKey))
                {
                    NotifyConfigValue(configValue.pKey, configValue.pValue);
                }
            }
        }
    }
}
