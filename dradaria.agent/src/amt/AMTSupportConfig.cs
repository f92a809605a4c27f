using System;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// Settings of the management engine support of an endpoint agent: the id the agent registers
    /// its watchdog with, the retries of an engine call, and the names under which the agent keeps
    /// its configuration block in the engine's data storage. Kept in ..\config\AMTSupportConfig.xml.
    /// </summary>
    [ConfigurationFile("AMTSupportConfig.xml", @"..\config")]
    public class AMTSupportConfig : ConfigurationFile
    {
        private static readonly AMTSupportConfig instance = new AMTSupportConfig();

        private AMTSupportConfig()
        {
            Load();
            if (this.AgentID == Guid.Empty)
            {
                this.AgentID = Guid.NewGuid();
            }
        }

        public static AMTSupportConfig Instance
        {
            get { return instance; }
        }

        [ConfigurationItem] public Guid AgentID { get; set; }
        [ConfigurationItem] public UInt16 MaxSoapRetries { get; set; } = 3;
        [ConfigurationItem] public string EnterpriseName { get; set; } = "dradaria";
        [ConfigurationItem] public string VendorName { get; set; } = "dradaria";
        [ConfigurationItem] public string AppName { get; set; } = "Windows Agent";

        /// <summary>
        /// Whether the agent configuration is still to be saved to the engine's data storage.
        /// </summary>
        [ConfigurationItem] public bool SaveTo3PDS { get; set; } = true;
    }
}
