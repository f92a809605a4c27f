using System;
using dradaria.agent.framework.Configuration;

namespace EndpointSecurity
{
    /// <summary>
    /// State and settings of the endpoint security product, kept in ..\config\AV1Config.xml: the
    /// installation status the server's configuration sets, the scan tasks that report its events,
    /// the reboot permissions and the probes it may download from.
    /// </summary>
    [ConfigurationFile("AV1Config.xml", @"..\config")]
    public class AV1Config : ConfigurationFile
    {
        private static readonly AV1Config instance = new AV1Config();

        private AV1Config()
        {
            Load();
        }

        public static AV1Config Instance
        {
            get { return instance; }
        }

        [ConfigurationItem] public EndpointSecurityInstallationStatus EndpointSecurityInstallationStatus { get; set; } = EndpointSecurityInstallationStatus.NotInstalled;
        [ConfigurationItem] public InstallationStates InstallationState { get; set; } = InstallationStates.NOT_INSTALLED;

        /// <summary>
        /// UTC time the installation settings last changed.
        /// </summary>
        [ConfigurationItem] public DateTime InstallationInfoTime { get; set; } = DateTime.MinValue;

        [ConfigurationItem] public int AVEventsServiceTaskID { get; set; }
        [ConfigurationItem] public int ExchangeEventsServiceTaskID { get; set; }
        [ConfigurationItem] public bool AllowReboot { get; set; }
        [ConfigurationItem] public bool UpgradeAllowReboot { get; set; }

        /// <summary>
        /// The probes the product downloads its updates from, as host:port separated by commas.
        /// </summary>
        [ConfigurationItem] public string ProbeList { get; set; } = string.Empty;
    }
}
