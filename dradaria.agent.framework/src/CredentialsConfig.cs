using System.Security.Cryptography;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Accounts the agent uses: the proxy account, the account of the agent service (for work
    /// done as that user) and the Intel AMT account. Kept in ..\config\CredentialsConfig.xml with
    /// every value protected by DPAPI for the local machine.
    /// </summary>
    [ConfigurationFile("CredentialsConfig.xml", @"..\config")]
    public class CredentialsConfig : ConfigurationFile
    {
        private static readonly CredentialsConfig instance = new CredentialsConfig();

        private CredentialsConfig()
        {
            Load();
        }

        public static CredentialsConfig Instance
        {
            get { return instance; }
        }

        [ConfigurationItem(true, "{6B1F64B4-61C1-4B8A-9F4E-2D63A3F0C101}", DataProtectionScope.LocalMachine)]
        public string ProxyUserName { get; set; } = string.Empty;

        [ConfigurationItem(true, "{6B1F64B4-61C1-4B8A-9F4E-2D63A3F0C102}", DataProtectionScope.LocalMachine)]
        public string ProxyPassword { get; set; } = string.Empty;

        [ConfigurationItem(true, "{6B1F64B4-61C1-4B8A-9F4E-2D63A3F0C103}", DataProtectionScope.LocalMachine)]
        public string AgentUserName { get; set; } = string.Empty;

        [ConfigurationItem(true, "{6B1F64B4-61C1-4B8A-9F4E-2D63A3F0C104}", DataProtectionScope.LocalMachine)]
        public string AgentPassword { get; set; } = string.Empty;

        [ConfigurationItem(true, "{6B1F64B4-61C1-4B8A-9F4E-2D63A3F0C105}", DataProtectionScope.LocalMachine)]
        public string AMTUserName { get; set; } = string.Empty;

        [ConfigurationItem(true, "{6B1F64B4-61C1-4B8A-9F4E-2D63A3F0C106}", DataProtectionScope.LocalMachine)]
        public string AMTPassword { get; set; } = string.Empty;
    }
}
