/*
 * Carries the volume image backup part of the profile: what to back up, where to write it and with
 * which account, which administrator account to use, and when the schedule starts. Each property
 * maps one key with the Profile. prefix to a string field, so flags, dates and times stay text. No
 * value is parsed, checked or defaulted in this class.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// Machine (volume image) backup section of the profile. All values are kept as the server sends them; the flags hold "true" or "false" and dates are yyyy-MM-dd.
    /// </summary>
    public class MachineBackupSettings
    {
        /// <summary>
        /// All thirteen fields start null and change only through the property setters below.
        /// </summary>
        string m_backupVolumesFullMachine;
        string m_sources;
        string m_useProfileDestination;
        string m_destination;
        string m_destinationUserName;
        string m_destinationPassword;
        string m_useProfileCredentials;
        string m_adminUserName;
        string m_adminPassword;
        string m_useInstallDate;
        string m_backupStartDate;
        string m_backupStartTime;
        string m_backupScheduleType;

        [ProfileKey("Profile.BackupVolumesFullMachine")]
        public string BackupVolumesFullMachine
        {
            get { return m_backupVolumesFullMachine; }
            set { m_backupVolumesFullMachine = value; }
        }

        /// <summary>
        /// The sources are kept as one string, however many the server lists.
        /// </summary>
        [ProfileKey("Profile.Sources")]
        public string Sources
        {
            get { return m_sources; }
            set { m_sources = value; }
        }

        [ProfileKey("Profile.UseProfileDestination")]
        public string UseProfileDestination
        {
            get { return m_useProfileDestination; }
            set { m_useProfileDestination = value; }
        }

        [ProfileKey("Profile.Destination")]
        public string Destination
        {
            get { return m_destination; }
            set { m_destination = value; }
        }

        [ProfileKey("Profile.DestinationUserName")]
        public string DestinationUserName
        {
            get { return m_destinationUserName; }
            set { m_destinationUserName = value; }
        }

        /// <summary>
        /// This key is in ParameterParseHelper's base64 list and IsSecretKey is true for it, so the
        /// value must never be logged.
        /// </summary>
        [ProfileKey("Profile.DestinationPassword")]
        public string DestinationPassword
        {
            get { return m_destinationPassword; }
            set { m_destinationPassword = value; }
        }

        [ProfileKey("Profile.UseProfileCredentials")]
        public string UseProfileCredentials
        {
            get { return m_useProfileCredentials; }
            set { m_useProfileCredentials = value; }
        }

        [ProfileKey("Profile.AdminUserName")]
        public string AdminUserName
        {
            get { return m_adminUserName; }
            set { m_adminUserName = value; }
        }

        /// <summary>
        /// Like the destination password, this key is base64 encoded and counted as secret by
        /// IsSecretKey.
        /// </summary>
        [ProfileKey("Profile.AdminPassword")]
        public string AdminPassword
        {
            get { return m_adminPassword; }
            set { m_adminPassword = value; }
        }

        /// <summary>
        /// UseInstallDate is a separate text flag next to BackupStartDate, and this class does not
        /// choose between them.
        /// </summary>
        [ProfileKey("Profile.UseInstallDate")]
        public string UseInstallDate
        {
            get { return m_useInstallDate; }
            set { m_useInstallDate = value; }
        }

        /// <summary>
        /// The start date, start time and schedule type are stored as given, and nothing here
        /// checks that they are set or that they agree.
        /// </summary>
        [ProfileKey("Profile.BackupStartDate")]
        public string BackupStartDate
        {
            get { return m_backupStartDate; }
            set { m_backupStartDate = value; }
        }

        [ProfileKey("Profile.BackupStartTime")]
        public string BackupStartTime
        {
            get { return m_backupStartTime; }
            set { m_backupStartTime = value; }
        }

        [ProfileKey("Profile.BackupScheduleType")]
        public string BackupScheduleType
        {
            get { return m_backupScheduleType; }
            set { m_backupScheduleType = value; }
        }
    }
}
