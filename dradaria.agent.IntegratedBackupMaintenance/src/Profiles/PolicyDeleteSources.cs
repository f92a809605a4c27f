namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// A file copy policy that also removes the source files once they are copied and older than
    /// DeleteSourcesAfterDays.
    /// </summary>
    public class PolicyDeleteSources : Policy
    {
        string m_deleteSources;
        string m_deleteSourcesAfterDays;

        [ProfileKey("deleteSources")]
        public string DeleteSources
        {
            get { return m_deleteSources; }
            set { m_deleteSources = value; }
        }

        [ProfileKey("deleteSourcesAfterDays")]
        public string DeleteSourcesAfterDays
        {
            get { return m_deleteSourcesAfterDays; }
            set { m_deleteSourcesAfterDays = value; }
        }
    }
}
