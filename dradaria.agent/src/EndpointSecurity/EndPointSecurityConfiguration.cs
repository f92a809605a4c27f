using System;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace EndpointSecurity
{
    /// <summary>
    /// Takes the EndpointSecurity configuration of the server: the installation status and state
    /// (keys InstallationStatus and InstallationState). A change of either is stamped with the
    /// time, so the installation report tasks run again, and tells the maintenance that new
    /// report data is due; an installed product has its AV Defender tasks manager started.
    /// </summary>
    public static class EndPointSecurityConfiguration
    {
        public const string KEY_INSTALLATION_STATUS = "InstallationStatus";
        public const string KEY_INSTALLATION_STATE = "InstallationState";

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(EndPointSecurityConfiguration)));

        public static void create(T_Config[] configData)
        {
            if (configData == null)
            {
                return;
            }
            AV1Config config = AV1Config.Instance;
            bool changed = false;
            foreach (T_Config item in configData)
            {
                if (item == null || item.values == null || item.values.Length == 0)
                {
                    continue;
                }
                string value = item.values[0];
                if (string.Equals(item.key1, KEY_INSTALLATION_STATUS, StringComparison.OrdinalIgnoreCase))
                {
                    EndpointSecurityInstallationStatus status = (EndpointSecurityInstallationStatus)Enum.Parse(typeof(EndpointSecurityInstallationStatus), value, true);
                    changed |= status != config.EndpointSecurityInstallationStatus;
                    config.EndpointSecurityInstallationStatus = status;
                }
                else if (string.Equals(item.key1, KEY_INSTALLATION_STATE, StringComparison.OrdinalIgnoreCase))
                {
                    InstallationStates state = (InstallationStates)Enum.Parse(typeof(InstallationStates), value, true);
                    changed |= state != config.InstallationState;
                    config.InstallationState = state;
                }
                else if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("EndPointSecurityConfiguration: key {0} is not used.", item.key1);
                }
            }
            if (changed)
            {
                config.InstallationInfoTime = DateTime.UtcNow;
                EndpointSecurityMaintenance.Instance.NewReportAvailable = true;
            }
            config.Save();
            EndpointSecurityMaintenance.Instance.StartAVDefenderTasksManager();
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("EndPointSecurityConfiguration: status {0}, state {1}, changed {2}", config.EndpointSecurityInstallationStatus, config.InstallationState, changed); }
        }
    }
}
