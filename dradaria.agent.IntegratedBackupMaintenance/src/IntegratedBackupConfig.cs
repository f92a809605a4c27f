/*
 * Holds the backup maintenance settings as one shared object: fields tagged with
 * ConfigurationItemAttribute are the configuration items, and the constructor loads them once
 * through the inherited Load. Most property setters compare the new value with the current one and
 * call the inherited Save only on a change, so assigning the same value again writes nothing. A
 * few members behave differently: FrozenDateTime saves on every set, the two applied-license
 * setters and the public fields never call Save, and the last-installer-info time is kept only in
 * memory under its own lock. Callers reach everything through Instance.
 */
using System;
using System.Threading;
using System.Security.Permissions;
using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    [ConfigurationFileAttribute("IntegratedBackupConfig.xml", @"../config")]
    public class IntegratedBackupConfig : ConfigurationFile
    {
        #region Fields
        /// <summary>
        /// Starts as TriState.UnknownState, a third value besides true and false, and keeps it
        /// unless Load or the Enabled setter supplies another.
        /// </summary>
        [ConfigurationItemAttribute]
        private TriState enabled = TriState.UnknownState;

        [ConfigurationItemAttribute]
        private uint minimumDiskRequiredInMB = 600; //MB

        /// <summary>
        /// The user and password items pass true, a fixed GUID string and
        /// DataProtectionScope.LocalMachine to the attribute, unlike the plain items; the password
        /// field below repeats the pattern with its own GUID string.
        /// </summary>
        [ConfigurationItemAttribute(true, "{9EFABCE9-6D83-4d6a-8C59-7349AAF0395C}", DataProtectionScope.LocalMachine)]
        private String integratedBackupUser;

        [ConfigurationItemAttribute(true, "{9B9A8CDE-9D13-4fd4-ADF7-D5749D6F4645}", DataProtectionScope.LocalMachine)]
        private String integratedBackupPassword;

        /// <summary>
        /// Public field: assigning it directly does not call Save, unlike the property setters.
        /// </summary>
        [ConfigurationItemAttribute]
        public bool EnabledReadOnly;

        [ConfigurationItemAttribute]
        private TriState frozen = TriState.FalseState;

        /// <summary>
        /// Null until set; the FrozenDateTime setter saves on each assignment, even of the same
        /// value.
        /// </summary>
        [ConfigurationItemAttribute]
        private DateTime? frozenDateTime = null;

        [ConfigurationItemAttribute]
        private string backupManageVersionExpectedByDravoVik;

        /// <summary>
        /// No initializer, so it holds the enum's zero value until Load or the InstallationStatus
        /// setter changes it.
        /// </summary>
        [ConfigurationItemAttribute]
        private IntegratedBackupMaint.IntegratedBackupInstallationStatus installationStatus;
        /// <summary>
        /// Has no ConfigurationItemAttribute and its setter never calls Save, so it starts null for
        /// each new instance; the setter and IsNewInstallationInfoAvailable share
        /// lockLastNewInstallationInfoAvailableTime.
        /// </summary>
        private DateTime? lastNewInstallationInfoAvailableTime;
        private Object lockLastNewInstallationInfoAvailableTime = new Object();

        [ConfigurationItemAttribute]
        private DateTime? rebootPendingTime = null;

        /// <summary>
        /// Defaults by operating system bitness: 128 when Environment.Is64BitOperatingSystem is
        /// false, 512 when it is true.
        /// </summary>
        [ConfigurationItemAttribute]
        private uint minimumRAM = ((!Environment.Is64BitOperatingSystem) ? ((uint)128) : ((uint)(512)));  

        /// <summary>
        /// The three comma-separated strings line up by position, eight entries each: the first
        /// entry of each list is Downloading with 3 hours and WARN, and the sixth is ApplyLicense
        /// with 12 hours and FAILED.
        /// </summary>
        [ConfigurationItemAttribute]
        public string ErrorMessageTypes = "Downloading,InitialValidation,Installing,Uninstalling,ApplyingConfig,ApplyLicense,ApplyBranding,CheckingReboot";
        // Value - 1: error type: (Downloading/InitialValidation/Installing/Uninstalling/ApplyingConfig/ApplyLicense/ApplyBranding/CheckingReboot)

        [ConfigurationItemAttribute]
        public string ErrorMessageThresholdByHours = "3,0,0,0,0,12,0,0";
        // Value - 1: Downloading, set to 0 if you always want to have a warning

        [ConfigurationItemAttribute]
        public string ErrorMessageThresholdState = "WARN,WARN,WARN,WARN,WARN,FAILED,WARN,WARN";
         // Value - 1: state when an error over threshold occurs for Downloading(WARN/FAILED)

        [ConfigurationItemAttribute]
        private bool allowUpgrade;
        
        [ConfigurationItemAttribute]
        private bool backupNow;

        /// <summary>
        /// Only Load can replace this list, since UpgradeSupportedVersions has a getter only.
        /// </summary>
        [ConfigurationItemAttribute]
        private string upgradeSupportedVersions = "15.0.575,16.0.1128"; //Default values.
        [ConfigurationItemAttribute]
        private IntegratedBackupDownloadValidator.LicenseType licenseType;

        /// <summary>
        /// Defaults to empty; the AppliedLicenseVersion setter stores into it without calling Save.
        /// </summary>
        [ConfigurationItemAttribute]
        private string appliedLicenseVersion = "";

        [ConfigurationItemAttribute]
        private IntegratedBackupDownloadValidator.LicenseType appliedLicenseType;

        [ConfigurationItemAttribute]
        public bool fakeInstallMode = false;

        [ConfigurationItemAttribute]
        private string installedComponentVersion = "0.0.0.0";

        [ConfigurationItemAttribute]
        public bool IsProfileApplied;
        #endregion Fields

        #region Constructors
        //private constructor to prevent instantiation outside this class
        private IntegratedBackupConfig()
        {
            // Field initializers run before this body, so every default above is already in place
            // when Load runs.
            Load();
        }

        /// <summary>
        /// Created once when the type is initialized; if Load throws here, the first access to
        /// Instance fails with a TypeInitializationException wrapping that error.
        /// </summary>
        private static readonly IntegratedBackupConfig instance = new IntegratedBackupConfig();

        #endregion

        #region Properties ----------------------------------------------
        //Singleton instance
        public static IntegratedBackupConfig Instance
        {
            get
            {
                return instance;
            }
        }

        public TriState Enabled
        {
            get { return enabled; }
            set 
            {
                // Save runs only when the value differs, so setting the same TriState twice writes
                // once; the other saving setters follow the same compare-then-save pattern.
                if (value != enabled)
                {
                    enabled = value;
                    Save();
                }
            }
        }


        public String IntegratedBackupUser
        {
            get { return integratedBackupUser; }
            set 
            {
                // String inequality compares contents, so assigning an equal string does not save;
                // null and empty count as different.
                if (value != integratedBackupUser)
                {
                    integratedBackupUser = value;
                    Save();
                }
            }
        }

        public String IntegratedBackupPassword
        {
            get { return integratedBackupPassword; }
            set 
            {
                if (value != integratedBackupPassword)
                {
                    integratedBackupPassword = value;
                    Save();
                }
            }
        }

        public uint MinimumDiskRequiredInMB
        {
            get { return minimumDiskRequiredInMB; }
            set 
            {
                if (value != minimumDiskRequiredInMB)
                {
                    minimumDiskRequiredInMB = value;
                    Save();
                }
            }
        }
        public TriState Frozen
        {
            get { return frozen; }
            set 
            {
                if (value != frozen)
                {
                    frozen = value;
                    Save();
                }
            }
        }

        public DateTime? FrozenDateTime
        {
            get { return frozenDateTime; }
            set 
            {
                // No equality check here: each assignment, even of the current value, calls Save.
                this.frozenDateTime = value;
                Save();
            }
        }

        public string BackupManageVersionExpectedByDravoVik 
        {
            get { return backupManageVersionExpectedByDravoVik; }
            set 
            {
                if (value != backupManageVersionExpectedByDravoVik)
                {
                    backupManageVersionExpectedByDravoVik = value;
                    Save();
                }
            }
        }


        public IntegratedBackupMaint.IntegratedBackupInstallationStatus InstallationStatus
        {
            get
            {
                return installationStatus;
            }
            set
            {
                if (value != installationStatus)
                {
                    installationStatus = value;
                    Save();
                }
            }
        }

        /// <summary>  
        /// Record the time of last finding new Installer .
        /// A Lock is used to ensure synchronisation of set/get with IsNewInstallationInfoAvailable
        /// </summary>
        public DateTime? LastNewInstallationInfoAvailableTime
        {
            get
            {
                return this.lastNewInstallationInfoAvailableTime;
            }

            set
            {
                // Taking the same lock as IsNewInstallationInfoAvailable means a reset cannot land
                // between that method's HasValue check and its comparison.
                lock (this.lockLastNewInstallationInfoAvailableTime)
                {
                    this.lastNewInstallationInfoAvailableTime = value;
                }
            }
        }

        /// <summary>
        /// Compare the  the LastNewInstallationInfoAvailableTime with the passed-in LastScanTime to identify whether new Native agent is available for download.
        /// Lock to ensure nobody could reset LastNewInstallationInfoAvailableTime after it has been check and before return.
        /// </summary>
        /// <param name="LastScanTime"></param>
        /// <returns>true: new installation info became available after LastScanTime</returns>
        public bool IsNewInstallationInfoAvailable(DateTime LastScanTime)
        {
            lock (this.lockLastNewInstallationInfoAvailableTime)
            {
                // The stored time must be strictly later: stored 10:05 with a scan at 10:00 gives
                // true, a scan at 10:05 gives false, and a null stored time gives false.
                return
                    this.lastNewInstallationInfoAvailableTime.HasValue &&
                    this.lastNewInstallationInfoAvailableTime.Value > LastScanTime;
            }
        }

        public DateTime? RebootPendingTime
        {
            get { return rebootPendingTime; }
            set
            {
                // Lifted nullable comparison: two nulls count as equal and do not save, while null
                // versus a time does.
                if (value != rebootPendingTime)
                {
                    rebootPendingTime = value; 
                    Save();
                }
            }
        }


        public bool AllowUpgrade
        {
            get { return allowUpgrade; }
            set
            {
                if (value != allowUpgrade)
                {
                    allowUpgrade = value;
                    Save();
                }
            }
        }

        public bool BackupNow
        {
            get
            {
                return backupNow;
            }
            set
            {
                if (value != backupNow)
                {
                    backupNow = value;
                    Save();
                }
            }
        }

        public IntegratedBackupDownloadValidator.LicenseType LicenseType
        {
            get { return licenseType; }
            set
            {
                if (value != licenseType)
                {
                    licenseType = value;
                    Save();
                }
            }
        }

        public uint MinimumRAM
        {
            get { return minimumRAM; }
            set
            {
                if (value != minimumRAM)
                {
                    minimumRAM = value;
                    Save();
                }
            }
        }

        public string UpgradeSupportedVersions
        {
            get
            {
                return upgradeSupportedVersions;
            }
        }

        public string AppliedLicenseVersion
        {
            get { return appliedLicenseVersion; }
            set 
            {
                // Stores only in memory; no Save call here, so persisting the value depends on a
                // later Save.
                appliedLicenseVersion = value;
            }
        }

        public IntegratedBackupDownloadValidator.LicenseType AppliedLicenseType
        {
            get { return appliedLicenseType; }
            set 
            {
                // Same as AppliedLicenseVersion: no Save call.
                appliedLicenseType = value;
            }
        }
        public string InstalledComponentVersion
        {
            get
            {
                return installedComponentVersion;
            }
            set
            {
                // Compared as strings, so 16.0.1128 and 16.0.1128.0 count as different and trigger
                // a Save.
                if (installedComponentVersion != value)
                {
                    installedComponentVersion = value;
                    Save();
                }
            }
        }
        #endregion Properties

    }
}
