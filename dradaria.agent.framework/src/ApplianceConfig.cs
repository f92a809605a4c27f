using System;
using System.Collections.Generic;
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Settings of this agent (appliance) as given by the installer and updated by the server
    /// through AgentConfigManager.UpdateApplianceConfig. Kept in ..\config\ApplianceConfig.xml.
    /// Setters only change the value in memory; callers call Save to write the file.
    /// Times named ...Time, ...Poll, ...Scheduler are in milliseconds unless the name says otherwise.
    /// </summary>
    [ConfigurationFile("ApplianceConfig.xml", @"..\config")]
    public class ApplianceConfig : ConfigurationFile
    {
        /// <summary>
        /// What this installation is: the Windows agent, the asset-only (simple) agent, an endpoint
        /// agent, or the probe that monitors local services.
        /// </summary>
        public enum AgentDeployType
        {
            agent,
            Simple,
            EndpointAgent,
            LocalServiceMonitoring
        }

        /// <summary>
        /// How reboots requested by patching and other modules are carried out.
        /// </summary>
        public enum RebootManagerType
        {
            Disabled,
            Service,
            MemoryReboot,
            // Names the reboot manager uses for the members above: the windows of the
            // maintenance schedule, and a reboot at once.
            RebootIsScheduled = Service,
            AlwaysAllowReboot = MemoryReboot
        }

        private static readonly ApplianceConfig instance = new ApplianceConfig();

        private ApplianceConfig()
        {
            Load();
        }

        public static ApplianceConfig Instance
        {
            get { return instance; }
        }

        #region Identity

        [ConfigurationItem] public int ApplianceID { get; set; }
        [ConfigurationItem] public AgentDeployType DeployType { get; set; } = AgentDeployType.agent;
        [ConfigurationItem] public bool IsManaged { get; set; } = true;
        [ConfigurationItem] public string Version { get; set; } = typeof(ApplianceConfig).Assembly.GetName().Version.ToString();
        [ConfigurationItem] public string ApplianceVersion { get; set; } = typeof(ApplianceConfig).Assembly.GetName().Version.ToString();
        [ConfigurationItem] public int AgentOSID { get; set; }
        [ConfigurationItem] public string AgentOS { get; set; } = Environment.OSVersion.VersionString;
        [ConfigurationItem] public string SetupFileToDelete { get; set; }
        [ConfigurationItem] public bool CheckerLogSent { get; set; }

        /// <summary>
        /// Taken from the running system, never from the file.
        /// </summary>
        public bool Is64Bit
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        #endregion

        #region Server communication

        [ConfigurationItem] public int ServerPoll { get; set; } = 60000;
        [ConfigurationItem] public int WorkScheduler { get; set; } = 10000;
        [ConfigurationItem] public int RemoteExecutionPoll { get; set; } = 60000;
        [ConfigurationItem] public int ServerBusyWaitTime { get; set; } = 300000;
        [ConfigurationItem] public int NetworkErrorMinWaitTime { get; set; } = 60000;
        [ConfigurationItem] public int NetworkErrorMaxWaitTime { get; set; } = 300000;
        [ConfigurationItem] public int RestartOnNetworkErrorAfterMinutes { get; set; } = 60;
        [ConfigurationItem] public int DataSubmitWaitTime { get; set; } = 1000;
        [ConfigurationItem] public int DataSubmitWaitCount { get; set; } = 5;

        /// <summary>
        /// Ticks of the moment the server first reported this appliance invalid; 0 while valid.
        /// </summary>
        [ConfigurationItem] public long InvalidApplianceStartTime { get; set; }
        [ConfigurationItem] public int WaitUninstallOrphanSecs { get; set; } = 7 * 24 * 3600;
        [ConfigurationItem] public int WaitUninstallOrphanCheckIntervalSecs { get; set; } = 3600;
        [ConfigurationItem] public bool WaitUninstallOrphanReadOnly { get; set; }

        #endregion

        #region Push channel (XMPP over BOSH) and tunnel

        [ConfigurationItem] public bool IsXMPPAllowed { get; set; }
        [ConfigurationItem] public string URL { get; set; } = string.Empty;
        [ConfigurationItem] public string Password { get; set; } = string.Empty;
        [ConfigurationItem] public int WaittimeoutInSeconds { get; set; } = 60;
        [ConfigurationItem] public int ReadtimeoutInSeconds { get; set; } = 90;
        [ConfigurationItem] public string TunnelStunEndpoint { get; set; } = string.Empty;

        #endregion

        #region Threads and logging

        [ConfigurationItem] public int MaxThreads { get; set; } = 10;
        [ConfigurationItem] public int RemoteExecutionMaxThreads { get; set; } = 5;
        [ConfigurationItem] public int RemoteTaskHandlerStartDelayMinutes { get; set; }
        [ConfigurationItem] public int LogLevel { get; set; } = 2;
        [ConfigurationItem] public bool LogLevelReadOnly { get; set; }
        [ConfigurationItem] public bool UsePerfMon { get; set; } = true;
        [ConfigurationItem] public string LogUploadURL { get; set; } = "ftp://ftp.logupload.example";
        [ConfigurationItem] public string LogUploadUserName { get; set; } = "<FTP_USERNAME>";
        [ConfigurationItem] public string LogUploadPassword { get; set; } = "<FTP_PASSWORD>";

        #endregion

        #region Downloads and probes

        [ConfigurationItem] public string SISServerURL { get; set; } = string.Empty;
        [ConfigurationItem] public int SISDownloadTimeoutMilliseconds { get; set; } = 600000;
        [ConfigurationItem] public bool Test_DisableSISDownload { get; set; }
        [ConfigurationItem] public long GenericFilesTimestamp { get; set; }
        [ConfigurationItem] public ProbeRepositoryEndpointList ProbeRepositoryEndpoints { get; set; }
        [ConfigurationItem] public List<HostVersionPair<string, string>> ProbeVersions { get; set; } = new List<HostVersionPair<string, string>>();

        #endregion

        #region Patching

        [ConfigurationItem] public DateTime LastPatchDiscoveryDate { get; set; } = DateTime.MinValue;
        [ConfigurationItem] public int PatchSuppressionTimeoutMinutes { get; set; } = 60;
        [ConfigurationItem] public int WSUS_Critical_Tamper_Proofing_Frequency { get; set; } = 1;
        [ConfigurationItem] public int WSUS_NonCritical_Tamper_Proofing_Frequency { get; set; } = 24;

        #endregion

        #region Reboot

        [ConfigurationItem] public bool AllowReboot { get; set; }
        [ConfigurationItem] public RebootManagerType RebootType { get; set; } = RebootManagerType.Disabled;
        [ConfigurationItem] public int RebootDelayMinutes { get; set; }

        /// <summary>
        /// The maintenance (reboot) schedules as JSON, empty when there are none.
        /// </summary>
        [ConfigurationItem] public string RebootSchedules { get; set; } = string.Empty;
        [ConfigurationItem] public bool RemoteSupportManagerReboot { get; set; }
        [ConfigurationItem] public bool RemoteSupportManagerUpgradeReboot { get; set; }

        /// <summary>
        /// Reboots registered by modules and not yet carried out, as a text list.
        /// </summary>
        [ConfigurationItem] private string pendingReboots = string.Empty;

        /// <summary>
        /// UTC ticks of the last change of the pending reboots, 0 when there are none.
        /// </summary>
        [ConfigurationItem] private long pendingRebootTS;

        public string GetPendingReboots()
        {
            return this.pendingReboots;
        }

        public void SetPendingReboots(string value)
        {
            this.pendingReboots = value;
        }

        public long GetPendingRebootTS()
        {
            return this.pendingRebootTS;
        }

        public void SetPendingRebootTS(long value)
        {
            this.pendingRebootTS = value;
        }

        #endregion
    }
}
