using System;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.IntegratedBackupMaintenance.Profiles;
using log4net;
using ncCoreBackupClientLib;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Turns a Backup Manager profile into the backup engine's configuration. Every profile-key
    /// value of a section becomes the setting "Section.key"; file copy sources become
    /// "ArchiveSource.n.key" and their rules "ArchiveSource.n.Rule.m.key".
    /// </summary>
    public class IntegratedBackupD2DClient
    {
        private const string SETTING_DESTINATION = "MachineBackupSettings.Profile.Destination";
        private const string SETTING_START_DATE = "MachineBackupSettings.Profile.BackupStartDate";

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(IntegratedBackupD2DClient)));

        private IntegratedBackupD2DConfig config;

        /// <summary>
        /// Builds the engine configuration of the profile; it replaces the one built before.
        /// </summary>
        public void CreateD2DProfile(Profile profile)
        {
            IntegratedBackupD2DConfig newConfig = new IntegratedBackupD2DConfig();
            AddSection(newConfig, "Preferences", profile.Preferences);
            AddSection(newConfig, "MachineBackupSettings", profile.MachineBackupSettings);
            AddSection(newConfig, "FileBackupSettings", profile.FileBackupSettings);
            AddSection(newConfig, "RecoveryPointStorage", profile.RecoveryPointStorage);

            if (profile.ArchiveConfiguration != null)
            {
                ArchiveSourceInfoConfiguration[] sources = profile.ArchiveConfiguration.ArchiveSources;
                for (int i = 0; i < sources.Length; i++)
                {
                    string sourceName = "ArchiveSource." + i;
                    if (sources[i].Policy != null)
                    {
                        newConfig.SetValue(sourceName + ".PolicyType", sources[i].Policy.GetType().Name);
                        AddSection(newConfig, sourceName, sources[i].Policy);
                    }
                    Rule[] rules = sources[i].Rules;
                    for (int r = 0; r < rules.Length; r++)
                    {
                        AddSection(newConfig, sourceName + ".Rule." + r, rules[r]);
                    }
                }
            }

            config = newConfig;
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("CreateD2DProfile: backup configuration with {0} settings created.", config.Names.Length);
            }
        }

        /// <summary>
        /// The configuration CreateD2DProfile built, or null before it ran.
        /// </summary>
        public IntegratedBackupD2DConfig getI_IntegratedBackupD2DConfig()
        {
            return config;
        }

        /// <summary>
        /// A configuration can be applied when it says where to back up to and from which day.
        /// </summary>
        public bool isValidIntegratedBackupD2DConfig()
        {
            return config != null
                && !String.IsNullOrEmpty(config.GetValue(SETTING_DESTINATION))
                && !String.IsNullOrEmpty(config.GetValue(SETTING_START_DATE));
        }

        private static void AddSection(IntegratedBackupD2DConfig target, string sectionName, object section)
        {
            if (section == null)
            {
                return;
            }
            foreach (PropertyInfo propertyInfo in section.GetType().GetProperties())
            {
                ProfileKeyAttribute key = (ProfileKeyAttribute)Attribute.GetCustomAttribute(propertyInfo, typeof(ProfileKeyAttribute), true);
                if (key != null)
                {
                    target.SetValue(sectionName + "." + key.Name, (string)propertyInfo.GetValue(section, null));
                }
            }
        }
    }
}
