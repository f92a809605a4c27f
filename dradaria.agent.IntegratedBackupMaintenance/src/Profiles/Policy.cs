using System.Collections.Generic;
using System.Reflection;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// A file copy policy: which sources are copied and how often. policySettingsKeys lists the
    /// profile keys of the policy's own type, so a server policy with more attributes than that
    /// is read as a PolicyDeleteSources.
    /// </summary>
    public class Policy
    {
        string m_policyName;
        string m_sources;
        string m_copyFrequency;

        public readonly List<string> policySettingsKeys = new List<string>();

        public Policy()
        {
            foreach (PropertyInfo propertyInfo in GetType().GetProperties())
            {
                ProfileKeyAttribute key = (ProfileKeyAttribute)System.Attribute.GetCustomAttribute(propertyInfo, typeof(ProfileKeyAttribute), true);
                if (key != null)
                {
                    policySettingsKeys.Add(key.Name);
                }
            }
        }

        [ProfileKey("policyName")]
        public string PolicyName
        {
            get { return m_policyName; }
            set { m_policyName = value; }
        }

        [ProfileKey("sources")]
        public string Sources
        {
            get { return m_sources; }
            set { m_sources = value; }
        }

        [ProfileKey("copyFrequency")]
        public string CopyFrequency
        {
            get { return m_copyFrequency; }
            set { m_copyFrequency = value; }
        }
    }
}
