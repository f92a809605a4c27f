/*
 * Holds the agent probe account user name and password as plain get/set properties, each tagged
 * with a ProfileKey attribute whose key matches the property name; nothing is checked or converted
 * on get or set.
 */
using dradaria.agent.framework.Configuration;
using System.Security.Cryptography;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    public class Credentials
    {
        string m_agentProbeAccountUserName;
        string m_agentProbeAccountPassword;

        [ProfileKey("AgentProbeAccountUserName")]
        public string AgentProbeAccountUserName
        {
            get { return m_agentProbeAccountUserName; }
            set { m_agentProbeAccountUserName = value; }
        }

        [ProfileKey("AgentProbeAccountPassword")]
        public string AgentProbeAccountPassword
        {
            get { return m_agentProbeAccountPassword; }
            set { m_agentProbeAccountPassword = value; }
        }

    }
}
