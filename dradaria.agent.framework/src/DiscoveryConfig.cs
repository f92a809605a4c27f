using System;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// State of asset, interface and patch discovery. Kept in ..\config\DiscoveryConfig.xml;
    /// callers call Save after changing values.
    /// </summary>
    [ConfigurationFile("DiscoveryConfig.xml", @"..\config")]
    public class DiscoveryConfig : ConfigurationFile
    {
        private static readonly DiscoveryConfig instance = new DiscoveryConfig();

        private DiscoveryConfig()
        {
            Load();
        }

        public static DiscoveryConfig Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Appliance that runs asset discovery jobs for the server; 0 when this one does not.
        /// </summary>
        [ConfigurationItem] public int AssetDiscoApplianceID { get; set; }

        /// <summary>
        /// Appliance that runs interface discovery jobs for the server; 0 when this one does not.
        /// </summary>
        [ConfigurationItem] public int InterfaceDiscoApplianceID { get; set; }

        /// <summary>
        /// Set when the patch monitoring service found patch information that asset discovery has
        /// not reported yet.
        /// </summary>
        [ConfigurationItem] public bool ServiceFoundNewPatchInfo { get; set; }

        /// <summary>
        /// Set when asset discovery found patch information that the patch monitoring service has
        /// not reported yet.
        /// </summary>
        [ConfigurationItem] public bool DiscoFoundNewPatchInfo { get; set; }

        [ConfigurationItem] public DateTime LastWSUSSyncTime { get; set; } = DateTime.MinValue;
        [ConfigurationItem] public int WUATimeOutInMins { get; set; } = 60;
        [ConfigurationItem] public bool UseCustomDiscoverIntervalFromConfig { get; set; }
        [ConfigurationItem] public int ApplicationComplianceScanIntervalInMin { get; set; } = 1440;

        /// <summary>
        /// Path of the backup client library found by asset discovery.
        /// </summary>
        [ConfigurationItem] public string AsigraDLL { get; set; } = string.Empty;

        /// <summary>
        /// Clears both patch information flags, once the patch monitoring scan they asked for has
        /// been started, and saves.
        /// </summary>
        public void TurnoffPatchSynFlags()
        {
            this.ServiceFoundNewPatchInfo = false;
            this.DiscoFoundNewPatchInfo = false;
            Save();
        }
    }
}
