/*
 * Holds the sections of a Backup Manager profile and decides whether two profiles hold the same
 * values. Compare sends each section through CompareSection, which uses reflection to find the
 * properties tagged with ProfileKeyAttribute and compares their string values ordinally. The
 * archive section goes through CompareArchives, which matches sources and their rules by position.
 * Every mismatch is reported through LogMatchFailedError, with values of secret keys replaced by
 * asterisks.
 */
using System;
using System.Reflection;
using dradaria.agent.framework;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// The Backup Manager profile built from the server's BackupManager configuration. Sections
    /// the server did not send stay null.
    /// </summary>
    public class Profile : KeyBase
    {
        /// <summary>
        /// Logged in place of both values when the key is secret, so the mismatch is reported
        /// without its content.
        /// </summary>
        private const string HIDDEN_VALUE = "******";

        /// <summary>
        /// A section left unset stays null, and Compare treats a section that is null in both
        /// profiles as equal.
        /// </summary>
        private Preferences preferences;
        private MachineBackupSettings machineBackupSettings;
        private FileBackupSettings fileBackupSettings;
        private RecoveryPointStorage recoveryPointStorage;
        private Credentials credentials;
        private BackupShare backupShare;
        private ArchiveConfiguration archiveConfiguration;

        public Preferences Preferences
        {
            get { return preferences; }
            set { preferences = value; }
        }

        public MachineBackupSettings MachineBackupSettings
        {
            get { return machineBackupSettings; }
            set { machineBackupSettings = value; }
        }

        public FileBackupSettings FileBackupSettings
        {
            get { return fileBackupSettings; }
            set { fileBackupSettings = value; }
        }

        public RecoveryPointStorage RecoveryPointStorage
        {
            get { return recoveryPointStorage; }
            set { recoveryPointStorage = value; }
        }

        public Credentials Credentials
        {
            get { return credentials; }
            set { credentials = value; }
        }

        public BackupShare BackupShare
        {
            get { return backupShare; }
            set { backupShare = value; }
        }

        public ArchiveConfiguration ArchiveConfiguration
        {
            get { return archiveConfiguration; }
            set { archiveConfiguration = value; }
        }

        /// <summary>
        /// A profile can be applied once it has machine backup settings and recovery point storage.
        /// </summary>
        public bool IsValid()
        {
            return machineBackupSettings != null && recoveryPointStorage != null;
        }

        /// <summary>
        /// True when other holds the same values in every section, policy and rule; every
        /// difference is logged (secrets hidden).
        /// </summary>
        public bool Compare(Profile other, AgentLog logger)
        {
            // Uses &= rather than && so every section is still compared and logged after the first
            // mismatch. The fields of other are read directly, so other must not be null.
            bool same = CompareSection("Preferences", preferences, other.preferences, logger);
            same &= CompareSection("MachineBackupSettings", machineBackupSettings, other.machineBackupSettings, logger);
            same &= CompareSection("FileBackupSettings", fileBackupSettings, other.fileBackupSettings, logger);
            same &= CompareSection("RecoveryPointStorage", recoveryPointStorage, other.recoveryPointStorage, logger);
            same &= CompareSection("Credentials", credentials, other.credentials, logger);
            same &= CompareSection("BackupShare", backupShare, other.backupShare, logger);
            same &= CompareArchives(archiveConfiguration, other.archiveConfiguration, logger);
            return same;
        }

        private bool CompareArchives(ArchiveConfiguration one, ArchiveConfiguration two, AgentLog logger)
        {
            // A missing archive configuration counts as zero sources. For example, null on one
            // side against a configuration with no sources on the other gives lengths 0 and 0,
            // which compare equal.
            ArchiveSourceInfoConfiguration[] sourcesOne = one == null ? new ArchiveSourceInfoConfiguration[0] : one.ArchiveSources;
            ArchiveSourceInfoConfiguration[] sourcesTwo = two == null ? new ArchiveSourceInfoConfiguration[0] : two.ArchiveSources;
            // With different source counts the positions no longer line up, so the method stops
            // here. For example, 2 sources against 3 logs "2" and "3" and returns false without
            // comparing any policy.
            if (sourcesOne.Length != sourcesTwo.Length)
            {
                LogMatchFailedError("ArchiveConfiguration.Policies", sourcesOne.Length.ToString(), sourcesTwo.Length.ToString(), logger);
                return false;
            }

            bool same = true;
            for (int i = 0; i < sourcesOne.Length; i++)
            {
                // The label names the position in every logged mismatch, e.g.
                // "ArchiveConfiguration.Policy[0].Rule[1]". Because matching is by position, the
                // same rules in another order count as different.
                string type = "ArchiveConfiguration.Policy[" + i + "]";
                same &= CompareSection(type, sourcesOne[i].Policy, sourcesTwo[i].Policy, logger);
                Rule[] rulesOne = sourcesOne[i].Rules;
                Rule[] rulesTwo = sourcesTwo[i].Rules;
                // When the rule counts differ, only this source's rules are skipped. The loop goes
                // on, so later sources still get their mismatches logged.
                if (rulesOne.Length != rulesTwo.Length)
                {
                    LogMatchFailedError(type + ".Rules", rulesOne.Length.ToString(), rulesTwo.Length.ToString(), logger);
                    same = false;
                    continue;
                }
                for (int r = 0; r < rulesOne.Length; r++)
                {
                    same &= CompareSection(type + ".Rule[" + r + "]", rulesOne[r], rulesTwo[r], logger);
                }
            }
            return same;
        }

        /// <summary>
        /// Compares the profile-key properties of two section objects; objects of different types
        /// (Policy against PolicyDeleteSources) differ.
        /// </summary>
        private bool CompareSection(string type, object one, object two, AgentLog logger)
        {
            // One guard handles nulls and type mismatches. Two nulls are equal, while null against
            // an object, or objects of different classes, are logged by type name, e.g. "null"
            // against "Policy".
            if (one == null || two == null || one.GetType() != two.GetType())
            {
                if (one == null && two == null)
                {
                    return true;
                }
                LogMatchFailedError(type, one == null ? "null" : one.GetType().Name, two == null ? "null" : two.GetType().Name, logger);
                return false;
            }

            bool same = true;
            // Only properties carrying ProfileKeyAttribute are compared, and the attribute is also
            // found when inherited. Each one is cast to string, so a tagged property of another
            // type would throw InvalidCastException here.
            foreach (PropertyInfo propertyInfo in one.GetType().GetProperties())
            {
                ProfileKeyAttribute key = (ProfileKeyAttribute)Attribute.GetCustomAttribute(propertyInfo, typeof(ProfileKeyAttribute), true);
                if (key == null)
                {
                    continue;
                }
                string valueOne = (string)propertyInfo.GetValue(one, null);
                string valueTwo = (string)propertyInfo.GetValue(two, null);
                // Ordinal comparison makes case significant and treats null as equal only to null,
                // so "true" differs from "True" and null differs from "".
                if (!string.Equals(valueOne, valueTwo, StringComparison.Ordinal))
                {
                    bool secret = ParameterParseHelper.IsSecretKey(key.Name);
                    // The logged name is the section label plus the key, e.g.
                    // "RecoveryPointStorage.Profile.CompressionLevel".
                    LogMatchFailedError(type + "." + key.Name, secret ? HIDDEN_VALUE : valueOne, secret ? HIDDEN_VALUE : valueTwo, logger);
                    same = false;
                }
            }
            return same;
        }
    }
}
