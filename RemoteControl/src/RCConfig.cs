using System.Security.Cryptography;
using dradaria.agent.framework.Configuration;

namespace RemoteControl
{
    /// <summary>
    /// Remote-control settings from the server (RSM and VNC config types), kept in
    /// ..\config\RCConfig.xml; the login password is protected by DPAPI for the local machine.
    /// NRMInterface writes them into the remote-support service's RSMSettings.xml.
    /// </summary>
    [ConfigurationFile("RCConfig.xml", @"..\config")]
    public class RCConfig : ConfigurationFile
    {
        private static readonly RCConfig instance = new RCConfig();

        private RCConfig()
        {
            Load();
        }

        public static RCConfig Instance
        {
            get { return instance; }
        }

        [ConfigurationItem] public bool RSMEnabled { get; set; }
        [ConfigurationItem] public bool RSM_DisableWallpaper { get; set; } = true;
        [ConfigurationItem] public bool RSM_AskPermissionFromUser { get; set; } = true;
        [ConfigurationItem] public bool RSM_AllowRCAfterWarningTimeout { get; set; }
        [ConfigurationItem] public bool RSM_DisplayNotification { get; set; } = true;
        [ConfigurationItem] public bool RSM_DoNotAskPermission { get; set; }
        [ConfigurationItem] public string RSM_WarningText { get; set; } = string.Empty;
        [ConfigurationItem] public int RSM_WarningDuration { get; set; } = 30;
        [ConfigurationItem] public int RSM_TargetPort { get; set; } = 5900;
        [ConfigurationItem] public bool RSMAutoLogin { get; set; }
        [ConfigurationItem] public string RSMLoginUsername { get; set; } = string.Empty;

        [ConfigurationItem(true, "{3E0B7C52-9A4D-4F1B-8C6E-5D2A7F9B1E01}", DataProtectionScope.LocalMachine)]
        public string RSMLoginPassword { get; set; } = string.Empty;

        [ConfigurationItem] public bool VNCEnabled { get; set; }
    }
}
