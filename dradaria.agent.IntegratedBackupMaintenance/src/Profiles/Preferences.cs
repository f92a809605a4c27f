/*
 * Holds the profile's tray monitor notification setting as a string, bound to its server key by
 * ProfileKeyAttribute and compared by Profile.CompareSection.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// User preferences of the profile.
    /// </summary>
    public class Preferences
    {
        string m_trayMonitorNotification;

        [ProfileKey("Profile.Prefernces.trayMonitorNotifications")]
        public string TrayMonitorNotification
        {
            get { return m_trayMonitorNotification; }
            set { m_trayMonitorNotification = value; }
        }
    }
}
