namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// An include or exclude rule of a file copy policy: which files or folders (pattern) it selects.
    /// </summary>
    public class Rule
    {
        string m_ruleType;
        string m_filterType;
        string m_pattern;

        [ProfileKey("ruleType")]
        public string RuleType
        {
            get { return m_ruleType; }
            set { m_ruleType = value; }
        }

        [ProfileKey("filterType")]
        public string FilterType
        {
            get { return m_filterType; }
            set { m_filterType = value; }
        }

        [ProfileKey("pattern")]
        public string Pattern
        {
            get { return m_pattern; }
            set { m_pattern = value; }
        }
    }
}
