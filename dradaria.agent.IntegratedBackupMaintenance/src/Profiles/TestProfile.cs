/*
 * Builds a fixed, valid Profile for the test harness by filling machine backup settings, recovery
 * point storage and one archive source, which holds a single policy with one include rule. All
 * values are set as the strings the profile classes store.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// A complete daily-backup profile for the developer test harness: full machine to a share,
    /// one file copy policy with one include rule.
    /// </summary>
    public class TestProfile
    {
        public Profile ConstructProfileObj()
        {
            // Only three sections are filled and the others stay null. IsValid still returns true
            // because it needs only machine backup settings and recovery point storage.
            Profile profile = new Profile();

            MachineBackupSettings machine = new MachineBackupSettings();
            machine.BackupVolumesFullMachine = "true";
            machine.Sources = "C";
            machine.UseProfileDestination = "true";
            machine.Destination = @"\\127.0.0.1\backup";
            machine.DestinationUserName = "backup";
            machine.DestinationPassword = "backup";
            machine.UseProfileCredentials = "true";
            machine.AdminUserName = "Administrator";
            machine.AdminPassword = "Administrator";
            machine.UseInstallDate = "false";
            machine.BackupStartDate = "2020-01-01";
            machine.BackupStartTime = "22:00";
            machine.BackupScheduleType = "Daily";
            profile.MachineBackupSettings = machine;

            RecoveryPointStorage storage = new RecoveryPointStorage();
            // Settings stay strings here, so they compare against a server-built profile through
            // ordinal string equality, e.g. "31" differs from "031".
            storage.RecoveryPointsToKeep = "31";
            storage.CompressionLevel = "Standard";
            storage.EncryptionAlgorithm = "None";
            profile.RecoveryPointStorage = storage;

            // The policy and its rule are joined through ArchiveSourceInfoConfiguration. In
            // Profile.CompareArchives they become Policy[0] and Rule[0] of source 0.
            Policy policy = new Policy();
            policy.PolicyName = "Documents";
            policy.Sources = @"C:\Users";
            policy.CopyFrequency = "1";
            Rule rule = new Rule();
            rule.RuleType = "include";
            rule.FilterType = "file";
            rule.Pattern = "*.docx";
            ArchiveSourceInfoConfiguration source = new ArchiveSourceInfoConfiguration();
            source.SetPolicy(policy);
            source.AddRule(rule);
            ArchiveConfiguration archive = new ArchiveConfiguration();
            archive.AddArchiveSourceInfoConfiguration(source);
            profile.ArchiveConfiguration = archive;

            return profile;
        }
    }
}
