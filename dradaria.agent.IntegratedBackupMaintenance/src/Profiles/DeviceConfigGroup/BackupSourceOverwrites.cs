/*
 * Holds, as raw strings, the device-level values from the server configuration that decide whether
 * a device keeps the profile's machine backup sources; each property is filled from the key in its
 * ProfileKey attribute.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles.DeviceConfigGroup
{
    /// <summary>
    /// Device override of the machine backup sources. UseProfileSettings "false" makes
    /// FullMachineBackup and Sources replace the profile's.
    /// </summary>
    public class BackupSourceOverwrites
    {
        string m_useProfileSettings;
        string m_fullMachineBackup;
        string m_sources;

        /// <summary>
        /// Unlike the two Profile.* keys below, this key starts in lower case; nothing here parses
        /// or checks its value.
        /// </summary>
        [ProfileKey("useProfileSettings")]
        public string UseProfileSettings
        {
            get { return m_useProfileSettings; }
            set { m_useProfileSettings = value; }
        }

        [ProfileKey("Profile.BackupVolumesFullMachine")]
        public string FullMachineBackup
        {
            get { return m_fullMachineBackup; }
            set { m_fullMachineBackup = value; }
        }

        [ProfileKey("Profile.Sources")]
        public string Sources
        {
            get { return m_sources; }
            set { m_sources = value; }
        }
    }
}
