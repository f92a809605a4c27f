using dradaria.agent.framework.Configuration;

namespace PatchManager
{
    /// <summary>
    /// The file named here is read from the config directory one level above the working directory,
    /// so relocating either changes where settings are found.
    /// </summary>
    [ConfigurationFileAttribute("PatchConfig.xml", "../config")]
    public class Profile : ConfigurationFile
    {
        /// <summary>
        /// These keys are plain strings and are not tied to the fields below by anything in this
        /// class, so renaming a field does not rename its key.
        /// </summary>
        public const string PatchEnabled = "patchenabled";
        public const string ThirdPartyPatchEnabled = "thirdpartypatchenabled";
        public const string InstallNowPopupAdmin = "installnowpopupadmin";
        public const string InstallNowPopupNonAdmin = "installnowpopupnonadmin";
        public const string PopupWarningTimeBeforeInstall = "popupwarningtimebeforeinstall";
        public const string PopupWarningInterval = "popupwarninginterval";
        public const string ProbeCacheTimeoutUseWuaEnabled = "probecachetimeoutusewuaenabled";
        public const string ProbeCacheTimeoutUseWua = "probecachetimeoutusewua";
        public const string EnablePowerManagement = "enablepowermanagement";
        /// <summary>
        /// The constant name and its string value differ; callers must match the string, not the
        /// name.
        /// </summary>
        public const string SchedulePatchInstallation = "enablescheduledpatchinstallation";
        public const string ScheduledInstallTime = "scheduledinstalltime";
        public const string DetectionFrequency = "detectionfrequency";

        /// <summary>
        /// Construction reads from disk at once, so field initializers serve as defaults only for
        /// items the file leaves out.
        /// </summary>
        public Profile()
        {
            // load the patch config proprties from disk
            Load();
        } // Profile()

        #region Configuration Items

        /// <summary>
        /// pending reboot
        /// </summary>
        [ConfigurationItemAttribute]
        public long PendingReboot;

        /// <summary>
        /// is patch manamgement enabled
        /// </summary>
        [ConfigurationItemAttribute]
        public bool PatchManagementEnabled;

        /// <summary>
        /// is third party patch management enabled
        /// </summary>
        [ConfigurationItemAttribute]
        public bool ThirdPartyPatchManagementEnabled;

        /// <summary>
        /// download the patch from c-able or ms update server
        /// </summary>
        [ConfigurationItemAttribute]
        public string DownloadSource = string.Empty;

        /// <summary>
        /// should we show an admin popup for the end user
        /// </summary>
        [ConfigurationItemAttribute]
        public bool ShowAdminPopup = true;

        /// <summary>
        /// should we show the popup at all
        /// </summary>
        [ConfigurationItemAttribute]
        public bool ShowUserPopup;

        /// <summary>
        /// show the popup again in how many minutes
        /// </summary>
        [ConfigurationItemAttribute]
        public int ShowPopupIntervalInMins;

        /// <summary>
        /// show the popup for how many minutes before install
        /// </summary>
        [ConfigurationItemAttribute]
        public int ShowPopupTimeInMins = 2*60;

        /// <summary>
        /// is the patch manager's prope cahce enabled?
        /// </summary>
        [ConfigurationItemAttribute]
        public bool ProbeCacheTimeoutEnabled;

        /// <summary>
        /// the time in minutes before the patch manager rereads the all the patches
        /// </summary>
        [ConfigurationItemAttribute]
        public int ProbeCacheTimeoutInMins = 60;

        /// <summary>
        /// is power management enabled
        /// </summary>
        [ConfigurationItemAttribute]
        public bool PowerManagementEnabled = true;

        /// <summary>
        /// should we patch on a schedule
        /// </summary>
        [ConfigurationItemAttribute]
        public bool InstallScheduleEnabled;

        /// <summary>
        /// the schedule we should use to patch
        /// </summary>
        [ConfigurationItemAttribute]
        public string InstallSchedule = "0 0 0/1 * * ? *"; // every hour

        /// <summary>
        /// the schedule we use to detect
        /// </summary>
        [ConfigurationItemAttribute]
        public string DetectionSchedule = "0 0 0/1 * * ? *"; // every hour

        #endregion
    }
}
