using System.Collections.Generic;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// One file copy source: its policy and the rules that pick its files.
    /// </summary>
    public class ArchiveSourceInfoConfiguration
    {
        private Policy policy;
        private readonly List<Rule> rules = new List<Rule>();

        public Policy Policy
        {
            get { return policy; }
        }

        public Rule[] Rules
        {
            get { return rules.ToArray(); }
        }

        public void SetPolicy(Policy policy)
        {
            this.policy = policy;
        }

        public void AddRule(Rule rule)
        {
            rules.Add(rule);
        }
    }
}
