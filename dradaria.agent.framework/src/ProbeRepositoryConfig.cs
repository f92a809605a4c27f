/*
 * Holds three settings in one process-wide instance that reads them through Load when it is built
 * and writes them back through Save from each setter. Each setter saves only when the new value
 * differs, so setting the same value twice writes the file once.
 */
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent installer a probe keeps in its cache for the agents it serves. Kept in
    /// ..\config\ProbeRepositoryConfig.xml; every change is saved at once.
    /// </summary>
    [ConfigurationFile("ProbeRepositoryConfig.xml", @"..\config")]
    public class ProbeRepositoryConfig : ConfigurationFile
    {
        /// <summary>
        /// This is created when the class is first used, so Load runs once per process before
        /// Instance can return it.
        /// </summary>
        private static readonly ProbeRepositoryConfig instance = new ProbeRepositoryConfig();

        [ConfigurationItem]
        private string serverVersion;

        [ConfigurationItem]
        private string latestAgentInstallerPath;

        [ConfigurationItem]
        private string latestAgentSHA1CheckSum;

        private ProbeRepositoryConfig()
        {
            Load();
        }

        public static ProbeRepositoryConfig Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Agent version the server deploys.
        /// </summary>
        public string ServerVersion
        {
            get { return serverVersion; }
            set
            {
                // String != is an ordinal comparison: setting null over null skips Save, while any
                // difference, even in letter case alone, triggers a write.
                if (value != serverVersion)
                {
                    serverVersion = value;
                    Save();
                }
            }
        }

        public string LatestAgentInstallerPath
        {
            get { return latestAgentInstallerPath; }
            set
            {
                if (value != latestAgentInstallerPath)
                {
                    latestAgentInstallerPath = value;
                    Save();
                }
            }
        }

        public string LatestAgentSHA1CheckSum
        {
            get { return latestAgentSHA1CheckSum; }
            set
            {
                if (value != latestAgentSHA1CheckSum)
                {
                    latestAgentSHA1CheckSum = value;
                    Save();
                }
            }
        }
    }
}
