namespace dradaria.agent.IntegratedBackupMaintenance.Profiles.DeviceConfigGroup
{
    /// <summary>
    /// Device override of the file copy policies. UseProfileSettings "false" makes the policies of
    /// the device section replace the profile's.
    /// </summary>
    public class FileCopySourceOverwrites
    {
        string m_useProfileSettings;

        [ProfileKey("useProfileSettings")]
        public string UseProfileSettings
        {
            get { return m_useProfileSettings; }
            set { m_useProfileSettings = value; }
        }
    }
}
