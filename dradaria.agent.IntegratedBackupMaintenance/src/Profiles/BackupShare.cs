/*
 * Holds the URL and the account of the device's backup share as three plain strings. Each property
 * is tied by its ProfileKey to a configuration key of the same name, and nothing here checks or
 * converts a value.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// The device's default backup share, used as destination when the profile does not give its own.
    /// </summary>
    public class BackupShare
    {
        string m_backupShareURL;
        string m_backupShareAccountUserName;
        string m_backupShareAccountPassword;

        [ProfileKey("BackupShareURL")]
        public string BackupShareURL
        {
            get { return m_backupShareURL; }
            set { m_backupShareURL = value; }
        }

        [ProfileKey("BackupShareAccountUserName")]
        public string BackupShareAccountUserName
        {
            get { return m_backupShareAccountUserName; }
            set { m_backupShareAccountUserName = value; }
        }

        /// <summary>
        /// This key is in ParameterParseHelper's base64 list and IsSecretKey is true for it, so its
        /// value must not be written to a log.
        /// </summary>
        [ProfileKey("BackupShareAccountPassword")]
        public string BackupShareAccountPassword
        {
            get { return m_backupShareAccountPassword; }
            set { m_backupShareAccountPassword = value; }
        }
    }
}
