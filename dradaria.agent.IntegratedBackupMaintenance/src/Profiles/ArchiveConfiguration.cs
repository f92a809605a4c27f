using System.Collections.Generic;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// The file copy (archive) sources of a profile, in the order the server lists the policies.
    /// </summary>
    public class ArchiveConfiguration
    {
        private readonly List<ArchiveSourceInfoConfiguration> sources = new List<ArchiveSourceInfoConfiguration>();

        public ArchiveSourceInfoConfiguration[] ArchiveSources
        {
            get { return sources.ToArray(); }
        }

        public void AddArchiveSourceInfoConfiguration(ArchiveSourceInfoConfiguration source)
        {
            sources.Add(source);
        }
    }
}
