/*
 * Turns a nested tree of server-proxy config items into a backup Profile and hands it on to be
 * applied when it differs from the one already held. `create` takes the first item's children and
 * finds the known sections by key. For most sections it builds a ConfigHolder and copies each
 * single-value attribute onto the property whose ProfileKeyAttribute name matches the key, using
 * reflection through ProcessSingleValueItems. It then applies any device override sections and
 * fills in destination, credentials and start date. Finally it compares the result with the
 * `profile` field shared across calls and submits it if needed. The license type and the user and
 * password go straight into IntegratedBackupConfig.Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework;
using log4net.Appender;
using log4net.Layout;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.Configuration;
using dradaria.agent.IntegratedBackupMaintenance.Profiles;
using dradaria.agent.IntegratedBackupMaintenance.Profiles.DeviceConfigGroup;
using System.Reflection;
using dradaria.agent.framework.util;
using fw = dradaria.agent.framework.serverproxy;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// 
    /// 
    /// NOTE: This is a SINGLETON
    /// 
    /// </summary>
    public class IntegratedBackupConfigReader
    {
        /// <summary>
        /// Eagerly built static instance. The private constructor runs once when the type is
        /// initialised, so every caller of Instance shares the same logger, parse helper and
        /// `profile` field, and `profile` keeps the last accepted profile between calls to create.
        /// </summary>
        private static readonly IntegratedBackupConfigReader instance = new IntegratedBackupConfigReader();

        /// <summary>
        /// 
        /// We need to use this because logger needs to know which class is using it.
        /// 
        /// </summary>
        private AgentLog logger;

        /// <summary>
        /// Currently applied profile. We will read this profile to get Integrated Backup settings.
        /// </summary>
        private Profile profile;

        /// <summary>
        /// Used only in ProcessSingleValueItems to decide which attribute keys carry base64-encoded
        /// values that must be decoded before they are stored on a property.
        /// </summary>
        private ParameterParseHelper m_parseHelper = new ParameterParseHelper();

        //----------------------------------
        // <CONSTRUCTORS>
        //----------------------------------

        /// <summary>
        /// 
        /// Do not let this Class be instantiated externally.
        /// 
        /// </summary>
        private IntegratedBackupConfigReader()
        {
            // The log4net logger is named after this type, so every message written by this reader
            // carries this class name no matter which section is being processed.
            logger = new AgentLog(log4net.LogManager.GetLogger(typeof(IntegratedBackupConfigReader)), null, null);
            // create compares each valid incoming profile against this field. Whether this empty
            // Profile counts as valid is decided by Profile.IsValid. While that reports false, the
            // first valid incoming profile is adopted and submitted without any comparison.
            profile = new Profile();
        }

        //----------------------------------
        // </CONSTRUCTORS>
        //----------------------------------
        //-----------------------------------
        // <PROPERTIES>
        //-----------------------------------

        /// <summary>
        /// Singleton Creator
        /// 
        ///  Guaranteed to be the FIRST called to create this object (and NEVER called again).
        /// </summary>
        public static IntegratedBackupConfigReader Instance
        {
            // Every access returns the one instance created by the static initialiser; there is no
            // lazy creation or locking here.
            get { return instance; }
        }

        //-----------------------------------
        // </PROPERTIES>
        //-----------------------------------
        //-----------------------------------
        // <PUBLIC>
        //-----------------------------------

        /// <summary>
        /// Creates setting` for all components that will be using Integrated Backup settings.
        /// 
        /// While reading the settings, we will also find out if the profile is valid. If yes, we will send 
        /// the profile to D2D to be applied.
        /// </summary>
        public void create(fw.T_Config[] IN_tConfig)
        {
            // Only IN_tConfig[0] is read and any further elements are ignored. The whole parse
            // runs inside one try block, so any exception (an empty or null input array, a null
            // key, an absent section used by a later step) is logged by message only. The
            // `profile` field is reassigned only after parsing finishes, so a failure leaves the
            // held profile unchanged.
            logger.Info("IntegratedBackupConfigReader: *********************** READ - START *************************");

            //--------------------------------------
            // <PARSE_CONFIG_AND_TEST_IF_EMPTY>
            //--------------------------------------

            try
            {
                // A new Profile is built on every call. A section that is missing or has no
                // single-value items leaves the matching Profile property as the Profile
                // constructor set it.
                Profile ProfileFromDMS = new Profile();

                // The top-level entries are the named sections, such as the license type, the
                // machine, file and recovery point settings, credentials, share, bucket and device
                // overrides. Each is found by its key1 in the loop below.
                fw.T_Config[] compKeys = IN_tConfig[0].complexValues;

                // -1 means the section was not found; each block below checks for this before it
                // indexes into compKeys.
                int licenseTypeIndex = -1;
                int machineBackupSettingsIndex = -1;
                int fileBackupSettingsIndex = -1;
                int recoveryPointStorageIndex = -1;
                int credentialsIndex = -1;
                int shareIndex = -1;
                int deviceConfigIndex = -1;
                int monitorMode = -1;
                int amazonBucketIndex = -1;

                // Linear scan with case-sensitive, exact Equals on key1, spaces included. If a key
                // appears twice, the later index overwrites the earlier one. A null key1 throws
                // NullReferenceException, which the outer catch logs, and that abandons the whole
                // read.
                for (int index = 0; index < compKeys.Length; index++)
                {
                    if (compKeys[index].key1.Equals("backupLicenseType"))
                    {
                        licenseTypeIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("Machine Backup Settings"))
                    {
                        machineBackupSettingsIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("File Backup Settings"))
                    {
                        fileBackupSettingsIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("Recovery Point Storage"))
                    {
                        recoveryPointStorageIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("BackupManagerCredential"))
                    {
                        credentialsIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("BackupShare"))
                    {
                        shareIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("DeviceConfigGroup"))
                    {
                        deviceConfigIndex = index;
                    }
                    else if (compKeys[index].key1.Equals("Profile.Prefernces.trayMonitorNotifications"))
                    {
                        monitorMode = index;
                    }
                    else if (compKeys[index].key1.Equals("BackupAmazonCloudBucket"))
                    {
                        amazonBucketIndex = index;
                    }
                }


                // ---------------------------------------------------------
                //  <TRAY_MONITOR_NOTIFICATION>
                // ---------------------------------------------------------

                if (monitorMode != -1)
                {
                    // The tray monitor setting is a plain entry, not a complex section, so its
                    // value is read straight from values without going through BuildConfigItem.
                    fw.T_Config trayMonitorTConfig = compKeys[monitorMode];

                    String trayMonitorKey = trayMonitorTConfig.key1;

                    if (!String.IsNullOrEmpty(trayMonitorKey) && String.Equals(trayMonitorKey, "Profile.Prefernces.trayMonitorNotifications", StringComparison.OrdinalIgnoreCase))
                    {
                        Preferences preferences = new Preferences();
                        // Only the first value is used. An empty values array throws
                        // IndexOutOfRangeException and ends the whole read through the outer
                        // catch.
                        preferences.TrayMonitorNotification = trayMonitorTConfig.values[0].ToString();
                        // A new Preferences object replaces whatever the Profile constructor
                        // provided. It holds only the tray monitor setting.
                        ProfileFromDMS.Preferences = preferences;

                        logger.InfoFormat(" NOTE: Tray Monitor Notifications --> {0} ", ProfileFromDMS.Preferences.TrayMonitorNotification);
                    }

                }


                // ---------------------------------------------------------
                //  This code does NOT sit inside the profile, so it's been
                //  provided to the agent with an outside onfiguration item
                // ---------------------------------------------------------

                // <licenseType> </licenseType>
                if (licenseTypeIndex != -1)
                {
                    // The license type is written straight to IntegratedBackupConfig.Instance and
                    // is not stored in ProfileFromDMS. It therefore takes effect even when the
                    // profile later turns out invalid or identical to the one held, and it is not
                    // part of the profile comparison.
                    fw.T_Config licenseConfig = compKeys[licenseTypeIndex];
                    String licenseTypeString = licenseConfig.values[0];

                    if (!String.IsNullOrEmpty(licenseTypeString))
                    {
                        // Matching ignores case, so for example "backupmanageradvanced" also
                        // selects Advanced. Any other non-empty text reaches the final else and
                        // falls back to Standard.
                        if (String.Equals(licenseTypeString, "BackupManagerStandard", StringComparison.OrdinalIgnoreCase))
                        {
                            IntegratedBackupConfig.Instance.LicenseType = IntegratedBackupDownloadValidator.LicenseType.Standard;
                            logger.Info(" NOTE: Backup License Type: BackupManagerStandard --> Standard ");
                        }
                        else if (String.Equals(licenseTypeString, "BackupManagerAdvanced", StringComparison.OrdinalIgnoreCase))
                        {
                            IntegratedBackupConfig.Instance.LicenseType = IntegratedBackupDownloadValidator.LicenseType.Advanced;
                            logger.Info(" NOTE: Backup License Type: BackupManagerAdvanced --> Advanced ");
                        }
                        else if (String.Equals(licenseTypeString, "BackupManagerSBS", StringComparison.OrdinalIgnoreCase))
                        {
                            IntegratedBackupConfig.Instance.LicenseType = IntegratedBackupDownloadValidator.LicenseType.SBS;
                            logger.Info(" NOTE: Backup License Type: BackupManagerSBS --> SBS ");
                        }
                        else if (String.Equals(licenseTypeString, "BackupManagerWorkstation", StringComparison.OrdinalIgnoreCase))
                        {
                            IntegratedBackupConfig.Instance.LicenseType = IntegratedBackupDownloadValidator.LicenseType.Workstation;
                            logger.Info(" NOTE: Backup License Type: BackupManagerWorkstation --> Workstation ");
                        }
                        else
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("IntegratedBackupSettingsReader: *** ERROR *** : " +
                                    "Unknown backup license type was provided: {0}. " +
                                    "Setting license type to \"Standard\".", licenseTypeString);
                            }
                            // An unknown name is logged as an error but still gives a usable
                            // license type, Standard, rather than leaving the previous value in
                            // place.
                            IntegratedBackupConfig.Instance.LicenseType = IntegratedBackupDownloadValidator.LicenseType.Standard;
                            logger.Info(" NOTE: Backup License Type: Not Valid --> Standard ");
                        }
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("IntegratedBackupSettingsReader: *** ERROR *** : " +
                                "Backup license type was null or emtpy. " +
                                "Setting license type to \"Standard\".");
                        }
                        // A null or empty first value is handled the same way as an unknown name:
                        // the license type becomes Standard.
                        IntegratedBackupConfig.Instance.LicenseType = IntegratedBackupDownloadValidator.LicenseType.Standard;
                        logger.Info(" NOTE: Backup License Type: null or empty --> Standard ");
                    }
                }
                else
                {
                    // When the key is absent, LicenseType is not touched, so it keeps whatever
                    // value an earlier call to create set.
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for Backup License Type " +
                            "was not provided in T_Config[] from DMS.");
                    }
                }
                // ---------------------------------------------------------
                // Machine Backup Settings
                // ---------------------------------------------------------
                if (machineBackupSettingsIndex != -1)
                {
                    // Grouped sections follow one pattern: their complexValues go directly to
                    // BuildConfigItem, populate yields a ConfigHolder, and its single-value items
                    // are mapped onto a new settings object. The mapping matches each
                    // ProfileKeyAttribute name on the object's public properties.
                    fw.T_Config machineBackupConfig = compKeys[machineBackupSettingsIndex];

                    fw.T_Config[] machineBackupComplexKeyValues = machineBackupConfig.complexValues;

                    ConfigHolder machineConfigHolder = new BuildConfigItem(machineBackupComplexKeyValues).populate();

                    MachineBackupSettings machineBackupSettings = new MachineBackupSettings();

                    // GetProperties returns the public properties. ProcessSingleValueItems matches
                    // them by ProfileKeyAttribute name, not by property name, and also uses the
                    // count to report properties that received no data.
                    PropertyInfo[] machinePropertyInfos = typeof(MachineBackupSettings).GetProperties();

                    SingleValueConfigItem[] machineSettingsConfigItems = machineConfigHolder.getSingleValueItems();

                    // When the holder has no single-value items,
                    // ProfileFromDMS.MachineBackupSettings is not assigned. The later steps that
                    // read MachineBackupSettings then see whatever the Profile constructor left
                    // there.
                    if (machineSettingsConfigItems != null)
                    {
                        string sectionName = "Machine Backup Settings";

                        ProcessSingleValueItems(sectionName, machineSettingsConfigItems, machinePropertyInfos, machineBackupSettings);

                        ProfileFromDMS.MachineBackupSettings = machineBackupSettings;
                    }
                    else
                    {
                        logger.Info(" *** INFO: Config for Machine Backup Settings does not have any single value items");
                    }

                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for Machine Backup Settings " +
                            "was not provided in T_Config[] from DMS.");
                    }
                }

                // File Backup Settings

                if (fileBackupSettingsIndex != -1)
                {
                    // The file section's complexValues feed two steps: the single-value settings,
                    // and the policy and rule tree read by PopulatePolyciesAndRules.
                    fw.T_Config fileBackupConfig = compKeys[fileBackupSettingsIndex];

                    fw.T_Config[] fileBackupComplexKeyValues = fileBackupConfig.complexValues;

                    ConfigHolder fileConfigHolder = new BuildConfigItem(fileBackupComplexKeyValues).populate();

                    FileBackupSettings fileBackupSettings = new FileBackupSettings();

                    PropertyInfo[] fileSettingsPropertyInfos = typeof(FileBackupSettings).GetProperties();

                    SingleValueConfigItem[] fileSettingsConfigItems = fileConfigHolder.getSingleValueItems();

                    if (fileSettingsConfigItems != null)
                    {
                        // ---------------------
                        // Populate Archive Configuration

                        ArchiveConfiguration archiveConfiguration = PopulatePolyciesAndRules(fileBackupComplexKeyValues);

                        // PopulatePolyciesAndRules returns null if it throws, so
                        // ArchiveConfiguration can be null here even though the file settings
                        // themselves are still filled in below.
                        ProfileFromDMS.ArchiveConfiguration = archiveConfiguration;

                        //-----------------------
                        // Process file backup single value items


                        string sectionName = "File Backup Settings";

                        ProcessSingleValueItems(sectionName, fileSettingsConfigItems, fileSettingsPropertyInfos, fileBackupSettings);

                        ProfileFromDMS.FileBackupSettings = fileBackupSettings;
                    }
                    else
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info(" *** INFO: Config for File Backup Settings does not have any single value items.");
                        }
                    }
                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for File Backup Settings " +
                            "was not provided in T_Config[] from DMS.");
                    }
                }


                // Recovery Point Storage

                if (recoveryPointStorageIndex != -1)
                {
                    // The recovery point section follows the same direct complexValues pattern as
                    // the machine section.
                    fw.T_Config recoveryPointConfig = compKeys[recoveryPointStorageIndex];

                    fw.T_Config[] recoveryPointComplexKeyValues = recoveryPointConfig.complexValues;

                    ConfigHolder recoveryPointHolder = new BuildConfigItem(recoveryPointComplexKeyValues).populate();

                    RecoveryPointStorage recoveryPointStorage = new RecoveryPointStorage();

                    PropertyInfo[] recoveryPointPropertyInfos = typeof(RecoveryPointStorage).GetProperties();

                    SingleValueConfigItem[] recoveryPointConfigItem = recoveryPointHolder.getSingleValueItems();

                    if (recoveryPointConfigItem != null)
                    {
                        string sectionName = "Recovery Point Storage";

                        ProcessSingleValueItems(sectionName, recoveryPointConfigItem, recoveryPointPropertyInfos, recoveryPointStorage);

                        ProfileFromDMS.RecoveryPointStorage = recoveryPointStorage;
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error(" *** INFO: Config for Recovery Point Storage does not have any single value items");
                        }
                    }

                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for Recovery Point Storage " +
                            "was not provided in T_Config[] from DMS.");
                    }
                }

                // credentials

                if (credentialsIndex != -1)
                {
                    fw.T_Config recoveryPointConfig = compKeys[credentialsIndex];

                    // Unlike the machine, file and recovery point sections, this section's
                    // complexValues are wrapped in one new keyless T_Config. BuildConfigItem
                    // therefore sees them as children of a single parent item. The original
                    // entry's key1 and values are not carried into the wrapper.
                    fw.T_Config tConfigHack = new fw.T_Config();
                    tConfigHack.complexValues = recoveryPointConfig.complexValues;

                    fw.T_Config[] hack = new fw.T_Config[1];
                    hack[0] = tConfigHack;
                    ConfigHolder credentialsHolder = new BuildConfigItem(hack).populate();

                    Credentials credentials = new Credentials();

                    PropertyInfo[] credentialsPropertyInfo = typeof(Credentials).GetProperties();

                    SingleValueConfigItem[] credentialConfigItems = credentialsHolder.getSingleValueItems();

                    if (credentialConfigItems != null)
                    {
                        string sectionName = "Credentials";

                        ProcessSingleValueItems(sectionName, credentialConfigItems, credentialsPropertyInfo, credentials);

                        ProfileFromDMS.Credentials = credentials;
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error(" *** INFO: Config for credentials does not have any single value items");
                        }
                    }

                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for credentials " +
                            "was not provided in T_Config[] from DMS.");
                    }
                }

                // shareIndex

                if (shareIndex != -1)
                {
                    // Same single-parent wrapping as the credentials section. The resulting
                    // BackupShare supplies the destination URL, user name and password that
                    // DeduceBackupDestination copies when the profile destination flag is off.
                    fw.T_Config backupShareConfig = compKeys[shareIndex];

                    fw.T_Config tConfigHack = new fw.T_Config();
                    tConfigHack.complexValues = backupShareConfig.complexValues;

                    fw.T_Config[] hack = new fw.T_Config[1];
                    hack[0] = tConfigHack;
                    ConfigHolder backupShareHolder = new BuildConfigItem(hack).populate();

                    BackupShare backupShare = new BackupShare();

                    PropertyInfo[] backupSharePropertyInfo = typeof(BackupShare).GetProperties();

                    SingleValueConfigItem[] backupShareConfigItems = backupShareHolder.getSingleValueItems();

                    if (backupShareConfigItems != null)
                    {
                        string sectionName = "Backup Share";

                        ProcessSingleValueItems(sectionName, backupShareConfigItems, backupSharePropertyInfo, backupShare);

                        ProfileFromDMS.BackupShare = backupShare;
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error(" *** INFO: Config for Backup Share does not have any single value items");
                        }

                    }

                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for Backup Share " +
                            "was not provided in T_Config[] from DMS.");
                    }

                }
                // amazonBucketIndex

                if (amazonBucketIndex != -1)
                {
                    // Same wrapping as the share section. Only the Bucket_Region property of the
                    // parsed BucketRegion is used; the object itself is not stored on the profile.
                    fw.T_Config backupBucketConfig = compKeys[amazonBucketIndex];

                    fw.T_Config tConfigHack = new fw.T_Config();
                    tConfigHack.complexValues = backupBucketConfig.complexValues;

                    fw.T_Config[] hack = new fw.T_Config[1];
                    hack[0] = tConfigHack;
                    ConfigHolder backupShareHolder = new BuildConfigItem(hack).populate();

                    BucketRegion backupShare = new BucketRegion();

                    PropertyInfo[] backupSharePropertyInfo = typeof(BucketRegion).GetProperties();

                    SingleValueConfigItem[] backupShareConfigItems = backupShareHolder.getSingleValueItems();

                    if (backupShareConfigItems != null)
                    {
                        string sectionName = "Bucket Region";

                        ProcessSingleValueItems(sectionName, backupShareConfigItems, backupSharePropertyInfo, backupShare);

                        // This needs a FileBackupSettings object already on ProfileFromDMS, which
                        // the file section above assigns, so that section must come first. If none
                        // is present, the exception reaches create's outer catch and nothing is
                        // submitted.
                        ProfileFromDMS.FileBackupSettings.DestinitionCloudBucketSettingsRegion = backupShare.Bucket_Region;
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error(" *** INFO: Config for Bucket Region does not have any single value items");
                        }

                    }

                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Config for Bucket Region " +
                            "was not provided in T_Config[] from DMS.");
                    }

                }
                // -------------------------
                // Device Overrides
                //---------------------------

                if (deviceConfigIndex != -1)
                {

                    // Device overrides let a single device replace parts of the profile. They are
                    // applied after all profile sections are parsed so that they overwrite the
                    // values already set.
                    fw.T_Config deviceConfig = compKeys[deviceConfigIndex];
                    fw.T_Config[] deviceKeyValues = deviceConfig.complexValues;

                    fw.T_Config[] deviceConfigValues = null;

                    // Two layouts are accepted. If the first child has no complexValues, the
                    // children themselves are the override sections; otherwise the first child is
                    // a parent whose complexValues hold them. For example, [useDeviceConfigGroup,
                    // machineBkpSection, fileBackupSection] is used as is, while [group{...}] is
                    // unwrapped one level. An empty deviceKeyValues throws here.
                    if (deviceKeyValues[0].complexValues == null)
                    {
                        // NO data in device config group
                        deviceConfigValues = deviceKeyValues;
                    }
                    else
                    {
                        // parent key is the device config group.
                        deviceConfigValues = deviceKeyValues[0].complexValues;
                    }

                    //-------------------------------
                    // Figure out which section is which.
                    //------------------------------

                    int machineIndex = -1;
                    int fileIndex = -1;
                    int useThisConfigIndex = -1;

                    // Case-sensitive, exact key matching as in the top-level scan; a repeated key
                    // keeps the last index.
                    for (int i = 0; i < deviceConfigValues.Length; i++)
                    {
                        if (deviceConfigValues[i].key1.Equals("machineBkpSection"))
                        {
                            machineIndex = i;
                        }
                        else if (deviceConfigValues[i].key1.Equals("fileBackupSection"))
                        {
                            fileIndex = i;
                        }
                        else if (deviceConfigValues[i].key1.Equals("useDeviceConfigGroup"))
                        {
                            useThisConfigIndex = i;
                        }
                    }

                    // Overrides are off unless the useDeviceConfigGroup entry exists and has
                    // exactly one value. Boolean.Parse accepts "true" or "false" in any case; any
                    // other text throws FormatException, which ends the whole read through the
                    // outer catch.
                    bool useDeviceConfigGroup = false;

                    if (useThisConfigIndex != -1)
                    {
                        fw.T_Config useConfig = deviceConfigValues[useThisConfigIndex];

                        if (useConfig.values.Length == 1)
                        {
                            useDeviceConfigGroup = Boolean.Parse(useConfig.values[0]);
                        }
                        else
                        {
                            logger.Info(" \t *** ERROR: Invalid structure for the useDeviceConfigGrout section in the profile.");
                        }


                    }


                    if (useDeviceConfigGroup)
                    {
                        // ------------------
                        // Backup Source
                        // -------------------

                        fw.T_Config[] deviceBackupComplexValues = deviceConfigValues[machineIndex].complexValues;

                        // This uses machineIndex without checking for -1. If the flag is on but
                        // machineBkpSection is absent, the array access throws and the outer catch
                        // ends the read.
                        ConfigHolder deviceBackupHolder = new BuildConfigItem(deviceBackupComplexValues).populate();

                        BackupSourceOverwrites sourceOverwrites = new BackupSourceOverwrites();

                        PropertyInfo[] deviceSettingsPropertyInfos = typeof(BackupSourceOverwrites).GetProperties();

                        SingleValueConfigItem[] deviceBackupValues = deviceBackupHolder.getSingleValueItems();

                        if (deviceBackupValues != null)
                        {


                            string bkpSectionName = "DEVICE OVERRITES: Backup Source";

                            ProcessSingleValueItems(bkpSectionName, deviceBackupValues, deviceSettingsPropertyInfos, sourceOverwrites);

                            // UseProfileSettings is a string parsed strictly. Only "false" applies
                            // the override, and even then only FullMachineBackup and Sources
                            // replace profile values; every other machine setting keeps the
                            // profile's value. The assignments need MachineBackupSettings to have
                            // been set from the machine section.
                            if (!Boolean.Parse(sourceOverwrites.UseProfileSettings))
                            {
                                // Use the device settings

                                ProfileFromDMS.MachineBackupSettings.BackupVolumesFullMachine = sourceOverwrites.FullMachineBackup;
                                ProfileFromDMS.MachineBackupSettings.Sources = sourceOverwrites.Sources;

                                logger.Info(" \t ***************************************************");
                                logger.Info(" \t *** NOTE: Using device overrides for: Backup Source");
                                logger.Info(" \t ***************************************************");
                            }
                            else
                            {
                                logger.Info(" \t ******************************************************");
                                logger.Info(" \t *** NOTE: NOT Using device overrides for: Backup Source");

                                logger.Info(" \t *****************************************************");
                            }

                        }
                    }
                    // backup source
                    // file source

                    if (useDeviceConfigGroup)
                    {

                        // The file override section is also mapped into an object, but only its
                        // UseProfileSettings flag is read. When that flag is false, its policy and
                        // rule tree replaces the whole profile ArchiveConfiguration rather than
                        // being merged with it.
                        fw.T_Config[] deviceFileSourceComplexValues = deviceConfigValues[fileIndex].complexValues;

                        ConfigHolder deviceFileSourceHolder = new BuildConfigItem(deviceFileSourceComplexValues).populate();

                        FileCopySourceOverwrites fileSourceOverWrites = new FileCopySourceOverwrites();

                        PropertyInfo[] deviceFileSourceSettings = typeof(FileCopySourceOverwrites).GetProperties();

                        SingleValueConfigItem[] deviceFileSourceValues = deviceFileSourceHolder.getSingleValueItems();

                        if (deviceFileSourceValues != null)
                        {
                            string bkpSectionName = "DEVICE OVERRITES: File Copy Source";

                            ProcessSingleValueItems(bkpSectionName, deviceFileSourceValues, deviceFileSourceSettings, fileSourceOverWrites);

                            // Policies and rules
                            if (!Boolean.Parse(fileSourceOverWrites.UseProfileSettings))
                            {
                                // Rebuilt from the device section's complexValues with the same
                                // helper the profile file section uses, so the same policyList and
                                // rulesList layout is expected. A failure inside the helper yields
                                // a null ArchiveConfiguration.
                                ArchiveConfiguration archiveConfiguration = PopulatePolyciesAndRules(deviceFileSourceComplexValues);

                                ProfileFromDMS.ArchiveConfiguration = archiveConfiguration;

                                logger.Info(" \t *******************************************************");
                                logger.Info(" \t *** NOTE: Using device overrides for: File Copy Source");
                                logger.Info(" \t *******************************************************");
                            }
                            else
                            {
                                logger.Info(" \t ***********************************************************");
                                logger.Info(" \t *** NOTE: NOT Using device overrides for: File Copy Source");
                                logger.Info(" \t ***********************************************************");
                            }

                        }
                    }
                    else
                    {
                        // This else belongs only to the second useDeviceConfigGroup check, so the
                        // "NOT Using ANY" message is logged only when the flag is false.
                        logger.Info(" \t *****************************************");
                        logger.Info(" \t *** NOTE: NOT Using ANY device overrides.");
                        logger.Info(" \t *****************************************");
                    }
                }
                


                //-------------------------
                // Check if profile is valid.
                //-------------------------
                
                if (ProfileFromDMS.IsValid())
                {
                    // Decision when the incoming profile is valid. If the held profile is not
                    // valid, the new one is adopted, defaults are derived on it (the same object
                    // as the field) and it is submitted. Otherwise it is compared with the held
                    // one, and it is resubmitted when it differs or when the last submission was
                    // not applied.
                    if (!profile.IsValid())
                    {
                        profile = ProfileFromDMS;

                        DeduceDefaultValues(profile);

                        logger.Info("IntegratedBackupSettingsReader: Received first profile. Changes will be applied.");

                        SubmitD2DConfigToMaintForProcessing(profile);
                    }
                    else if (profile.IsValid())
                    {
                        // Defaults are derived before comparing because the held profile had them
                        // applied when it was adopted. Without this step, copied destination and
                        // credential values would make every comparison report a difference. Share
                        // or credential changes therefore also count as changes when they are
                        // copied in.
                        DeduceDefaultValues(ProfileFromDMS);

                        // Compare gets the logger, so any difference it finds can be logged from
                        // inside Profile.
                        if (!profile.Compare(ProfileFromDMS, logger))
                        {
                            profile = ProfileFromDMS;

                            logger.Info("IntegratedBackupSettingsReader: *** NOTE *** Received consecutive profile. Changes will be applied.");

                            SubmitD2DConfigToMaintForProcessing(profile);
                        }
                        else if (!IntegratedBackupConfig.Instance.IsProfileApplied)
                        {
                            // The incoming profile already matches the held one and has its
                            // defaults derived, so swapping it in only refreshes the field before
                            // the same content is submitted again.
                            profile = ProfileFromDMS;

                            logger.Info("IntegratedBackupSettingsReader:  *** NOTE ***  Profile has failed to apply. Submitting the profile again to be applied.");

                            SubmitD2DConfigToMaintForProcessing(profile);

                        }
                        else
                        {
                            logger.Info("IntegratedBackupSettingsReader:  *** NOTE ***  Received profile which is identical to applied profile. Changes will not be applied.");
                        }
                    }
                }
                else
                {
                    // An invalid incoming profile is dropped without touching the held profile.
                    // The license type and user or password writes made earlier in this call still
                    // stand.
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("IntegratedBackupSettingsReader: create *** ERROR " +
                            "Profile was Invalid. Did not submit it for processing.");
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace, and nothing is
                // rethrown, so the caller of create cannot tell that the read failed.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("IntegratedBackupSettingsReader: create *** ERROR : {0}", e.Message);
                }
            }
            // Logged after both success and failure, because the end marker sits outside the try
            // block.
            logger.Info("IntegratedBackupConfigReader: *********************** READ - END *************************");
            //--------------------------------------
            // </PARSE_CONFIG_AND_TEST_IF_EMPTY>
            //--------------------------------------
        }

        //-----------------------------------
        // </PUBLIC>
        //-----------------------------------
        //-----------------------------------
        // <PRIVATE>
        //-----------------------------------

        /// <summary>
        /// Deduces default values for things such as Install Date, Credentials, and Destination if 
        /// customer did not provide any.                                
        /// </summary>
        private void DeduceDefaultValues(Profile IN_profile)
        {
            // Destination
            DeduceBackupDestination(IN_profile);

            // Credentials
            WriteUserNameAndPassword(IN_profile);

            // Schedule start date
            DeduceScheduleStartDate(IN_profile);
        }

        /// <summary>
        /// Determines schedule date by checking a check box in settings.
        /// If Check box is not available, use policy settings schedule date.
        /// 
        /// </summary>
        private void DeduceScheduleStartDate(Profile IN_profile)
        {
            try
            {
                // Convert.ToBoolean treats a null string as false and accepts "true" or "false" in
                // any case; other text throws FormatException, and the catch below then sets
                // today's date. If MachineBackupSettings is null, the catch's own assignment
                // throws again and the exception goes back to create's handler.
                if (Convert.ToBoolean(IN_profile.MachineBackupSettings.UseInstallDate))
                {
                    IN_profile.MachineBackupSettings.BackupStartDate = getD2DInstallDateFromRegistry();
                    logger.InfoFormat("IntegratedBackupSettingsReader: *** NOTE *** Will be using Install Date for Backup Manager Schedule: [{0}]", IN_profile.MachineBackupSettings.BackupStartDate);
                }
                else
                {
                    // When the flag is false, the start date sent by the server in
                    // MachineBackupSettings is kept unchanged.
                    logger.InfoFormat("IntegratedBackupSettingsReader: *** NOTE ***  Will be using N-Central Date for Backup Manager Schedule: [{0}]", IN_profile.MachineBackupSettings.BackupStartDate);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("IntegratedBackupSettingsReader: *** ERROR *** Caught exception determining InstallDate: {0}", e.Message);
                    logger.Error("Will use fallback date of \"now\" for Backup Manager Schedule start time.");
                }
                // Fallback start date is today's local date in year-month-day order with dashes,
                // the same format that getD2DInstallDateFromRegistry returns.
                IN_profile.MachineBackupSettings.BackupStartDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// Returns INSTALLDATE key from the registry.
        /// Returns now date as a fall back.
        /// </summary>
        private String getD2DInstallDateFromRegistry()
        {

            // Looks in the Windows uninstall registry key for the entry whose DisplayName equals
            // the given name, and reads that entry's InstallDate value.
            String D2DInstallLocation = RegistryUtil.GetDataBy_KeyValueNameAndValueData64(
                                  RegistryUtil.Hive.LOCAL_MACHINE,
                                  "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                                  "DisplayName",
                                  "CA ARCserve D2D",
                                  "InstallDate");

            if (String.IsNullOrEmpty(D2DInstallLocation))
            {
                // When the entry or value is missing, today's local date is used, in the same
                // format as a value read from the registry.
                return System.DateTime.Now.ToString("yyyy-MM-dd");
            }

            // The registry value must be exactly eight digits, year then month then day. Any other
            // shape throws FormatException, which is not caught here and reaches
            // DeduceScheduleStartDate's catch, which also falls back to today. A valid value is
            // rewritten with dashes between year, month and day.
            System.DateTime date = DateTime.ParseExact(D2DInstallLocation, "yyyyMMdd", null);

            return date.ToString("yyyy-MM-dd");
        }


        /// <summary>
        /// Builds the archive configuration in two passes. It first finds a "policyList" entry
        /// (case-insensitive) among the children of each contentArray entry. Then, for every
        /// policy, it maps its settings into a Policy or PolicyDeleteSources, attaches the rules
        /// from the policy's "rulesList" child, and appends the result. Any exception gives null; a
        /// missing policy list gives an empty configuration.
        /// </summary>
        private ArchiveConfiguration PopulatePolyciesAndRules(fw.T_Config[] contentArray)
        {
            try
            {
                ArchiveConfiguration archiveConfiguration = new ArchiveConfiguration();

                String policyListKey = "policyList";
                String ruleListKey = "rulesList";

                fw.T_Config policyConfig = null;

                // The break leaves only the inner loop, so the search goes on through later
                // entries, and the last policyList found is kept. An entry whose complexValues is
                // null throws, and the method returns null.
                foreach (fw.T_Config t_Config in contentArray)
                {
                    fw.T_Config[] tArray = t_Config.complexValues;

                    foreach (fw.T_Config innerTConfig in tArray)
                    {
                        if (innerTConfig.key1.Equals(policyListKey, StringComparison.OrdinalIgnoreCase))
                        {
                            policyConfig = innerTConfig;
                            break;
                        }
                    }
                }

                //  NOTE: populate policies

                if (policyConfig != null)
                {

                    fw.T_Config[] allPolicies = policyConfig.complexValues;

                    foreach (fw.T_Config policy in allPolicies)
                    {
                        // BuildConfigItem takes an array, so each policy is wrapped in a
                        // one-element array to get its own ConfigHolder. This keeps each policy's
                        // settings separate from the other policies' settings.
                        fw.T_Config[] garbageHack = new fw.T_Config[1];
                        garbageHack[0] = policy;

                        ConfigHolder policyHolder = new BuildConfigItem(garbageHack).populate();

                        ArchiveSourceInfoConfiguration archiveSourceInfo = new ArchiveSourceInfoConfiguration();

                        // NOTE: policy is in a weird structure.
                        //       single value items are provided inside one 
                        //       complex config. We need to get it,
                        //       then process it including policies.

                        SingleValueConfigItem[] sourcesWhichShouldBeInCompContent = policyHolder.getSingleValueItems();

                        //-----------------------------------
                        // Get properties
                        //-----------------------------------

                        Policy defaultPolicyObj = new dradaria.agent.IntegratedBackupMaintenance.Profiles.Policy();

                        // The number of attributes on the first single-value item decides the
                        // policy type. For example, if Policy lists 5 setting keys and 6
                        // attributes arrive, PolicyDeleteSources is used; 5 or fewer keep Policy.
                        // Because both types can be assigned to policyListItem,
                        // PolicyDeleteSources derives from Policy.
                        int numOfPropertiesFromDMS = sourcesWhichShouldBeInCompContent[0].getAttributes().Count;

                        // A temporary default Policy is created only to read how many setting keys
                        // a plain Policy expects; the object itself is then discarded.
                        int numOfSetters = defaultPolicyObj.policySettingsKeys.Count;

                        PropertyInfo[] propertyInfos;

                        Policy policyListItem;

                        if (numOfPropertiesFromDMS <= numOfSetters)
                        {
                            propertyInfos = typeof(Policy).GetProperties();
                            policyListItem = new Policy();

                        }
                        else
                        {
                            // The property list comes from the chosen type, so keys that exist
                            // only on PolicyDeleteSources can be matched by
                            // ProcessSingleValueItems.
                            propertyInfos = typeof(PolicyDeleteSources).GetProperties();
                            policyListItem = new PolicyDeleteSources();
                        }


                        if (sourcesWhichShouldBeInCompContent != null)
                        {
                            string sectionName = "File Copy Policie";

                            ProcessSingleValueItems(sectionName, sourcesWhichShouldBeInCompContent, propertyInfos, policyListItem);

                            // The policy is attached before its rules are read, so a policy with
                            // no rulesList child still yields an entry with no rules.
                            archiveSourceInfo.SetPolicy(policyListItem);

                            fw.T_Config rulesACTUAL = null;

                            // Rules sit as a child of the policy entry, not inside its
                            // single-value items, so they are found by key among
                            // policy.complexValues; the first match wins.
                            foreach (fw.T_Config t_Config in policy.complexValues)
                            {
                                // this is an artifact of how DMS parses response
                                if (t_Config.key1.Equals(ruleListKey, StringComparison.OrdinalIgnoreCase))
                                {
                                    rulesACTUAL = t_Config;
                                    break;
                                }
                            }

                            // NOTE: Populate rules


                            if (rulesACTUAL != null)
                            {
                                // Each rule gets its own one-element wrapper and ConfigHolder,
                                // like each policy. A rule with no single-value items is skipped
                                // without any log message.
                                foreach (fw.T_Config rule in rulesACTUAL.complexValues)
                                {
                                    Rule ruleListItem = new Rule();
                                    fw.T_Config[] fw2 = new fw.T_Config[1];
                                    fw2[0] = rule;

                                    ConfigHolder ruleHolder = new BuildConfigItem(fw2).populate();

                                    PropertyInfo[] propertyInfosRule = typeof(Rule).GetProperties();

                                    SingleValueConfigItem[] rulesWhichShouldBeInCompConte = ruleHolder.getSingleValueItems();

                                    if (rulesWhichShouldBeInCompConte != null)
                                    {

                                        string sectionNameRule = "Processing Rule";

                                        ProcessSingleValueItems(sectionNameRule, rulesWhichShouldBeInCompConte, propertyInfosRule, ruleListItem);

                                        archiveSourceInfo.AddRule(ruleListItem);
                                    }
                                }
                            }


                        }

                        // Appended even when the policy had no single-value items, in which case
                        // the entry holds an unfilled archive source info.
                        archiveConfiguration.AddArchiveSourceInfoConfiguration(archiveSourceInfo);
                    }
                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        // Without a policy list the method still returns an empty
                        // ArchiveConfiguration rather than null; only this message, logged at
                        // error level, records it.
                        logger.Error("PopulatePolyciesAndRules: *** NOTE Complex structure does not have any policies or rules.");
                    }
                }


                //----------------------
                // Final
                //-----------------------
                return archiveConfiguration;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("PopulatePolyciesAndRules: *** ERROR Failed to populate polycies and rules. Error: {0}", e.Message);
                }
            }

            // Reached only when the try block threw, because its success path returns early; the
            // caller then receives null.
            if (logger.IsErrorEnabled)
            {
                logger.Error("PopulatePolyciesAndRules: *** ERROR Failed to populate polycies and rules. File copy policy list was --- NULL.");
            }

            //----------------------
            // FAIL
            //-----------------------

            return null;
        }


        private void SubmitD2DConfigToMaintForProcessing(Profile IN_profile)
        {
            try
            {
                // A new client is made on every submission. It converts the profile, and its
                // resulting config object is stored on IntegratedBackupMaint.Instance before the
                // config notification is raised.
                IntegratedBackupD2DClient client = new IntegratedBackupD2DClient();

                client.CreateD2DProfile(IN_profile);

                IntegratedBackupMaint.Instance.IntegratedBackupD2DConfig = client.getI_IntegratedBackupD2DConfig();

                // we need bogus key to trigger transaction down in Maint.
                AgentConfigManager.NotifyConfigValue("BackupManager", "true");

                logger.Info("IntegratedBackupSettingsReader: Sending an event for the profile to be applied.");
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    // Failures are logged by stack trace and swallowed. create has already stored
                    // the profile in its field at this point, so a later identical profile is
                    // resubmitted only if IntegratedBackupConfig reports it was not applied.
                    logger.ErrorFormat("PopulatePolyciesAndRules: *** ERROR Failed to submit D2D config to maint for processing. Error: {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Decides where the integrated backup user and password come from. If
        /// UseProfileCredentials is true, the profile's admin account is used. Otherwise the
        /// Credentials section's agent probe account is used, and it is also written back into the
        /// admin fields so the backup destination uses the same account.
        /// </summary>
        private void WriteUserNameAndPassword(Profile IN_profile)
        {
            try
            {
                // ----------------------------------------
                // NOTE: 
                //  Find out if we need to use Device Credentials.
                //  
                //  Possible reasons for a null settings object: 
                //              1. Server proxy might not have provided us with machine backup settings section.
                //              2. This should never happen but settings might be null because of a bug(s) in persistence factory.
                // -------------------------------------------
                if (IN_profile.MachineBackupSettings != null)
                {
                    // The flag is a string. Convert.ToBoolean reads null as false, so a missing
                    // flag selects the Credentials section; text other than "true" or "false"
                    // throws and is logged by the catch below.
                    bool useD2DProfileCredentials =  Convert.ToBoolean(IN_profile.MachineBackupSettings.UseProfileCredentials);


                    if (useD2DProfileCredentials)
                    {
                        IntegratedBackupConfig.Instance.IntegratedBackupPassword = IN_profile.MachineBackupSettings.AdminPassword;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("WriteUserNameAndPassword: *** NOTE: Setting Integrated Backup Password to default D2D profile Password");
                        }

                        IntegratedBackupConfig.Instance.IntegratedBackupUser = IN_profile.MachineBackupSettings.AdminUserName;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("WriteUserNameAndPassword: *** NOTE: Setting Integrated Backup User Name to default D2D profile User Name.");
                        }
                    }
                    else
                    {
                        // This needs the Credentials section to have been parsed. If it was not,
                        // this first line throws, nothing in this branch is set, and the catch
                        // logs the error.
                        IntegratedBackupConfig.Instance.IntegratedBackupPassword = IN_profile.Credentials.AgentProbeAccountPassword;

                        // For backup destination
                        IN_profile.MachineBackupSettings.AdminPassword = IN_profile.Credentials.AgentProbeAccountPassword;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("WriteUserNameAndPassword: *** NOTE: Setting Integrated Backup Password to Device Password");
                        }

                        IntegratedBackupConfig.Instance.IntegratedBackupUser = IN_profile.Credentials.AgentProbeAccountUserName;
                        // Written after the password, so a failure between the two assignments
                        // leaves the password copied and the user name from the earlier value.
                        IN_profile.MachineBackupSettings.AdminUserName = IN_profile.Credentials.AgentProbeAccountUserName;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("WriteUserNameAndPassword: *** NOTE: Setting Integrated Backup User Name to Device User Name.");
                        }
                    }
                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WriteUserNameAndPassword: *** ERROR " +
                            "Machine Backup Settings object in Profile object was null. " +
                            "Integrated Backup user name and password were not set.");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("WriteUserNameAndPassword: *** ERROR Failed to set " +
                        "user name and password for Integrated Backup. Error: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// When UseProfileDestination is false, the BackupShare URL, user name and password replace
        /// the destination fields in MachineBackupSettings. When it is true, the profile's own
        /// destination fields are kept. This runs before the credentials step within
        /// DeduceDefaultValues.
        /// </summary>
        private void DeduceBackupDestination(Profile IN_profile)
        {
            try
            {
                // ----------------------------------------
                // NOTE: 
                //  Find out if we need to use Device share.
                //  
                //  Possible reasons for a null settings object: 
                //              1. Server proxy might not have provided us with machine backup settings section.
                //              2. This should never happen but settings might be null because of a bug(s) in persistence factory.
                // -------------------------------------------
                if (IN_profile.MachineBackupSettings != null)
                {
                    // Convert.ToBoolean reads a null flag as false, so a profile without the flag
                    // takes its destination from the device backup share.
                    bool userProfileDestination = Convert.ToBoolean(IN_profile.MachineBackupSettings.UseProfileDestination);


                    if (!userProfileDestination)
                    {
                        //---------------------------
                        // DEVICE BACKUP CONFIG FLAG IS ON
                        //---------------------------
                        if (logger.IsErrorEnabled)
                        {
                            // This message is informational but is written at error level, and
                            // only when error logging is enabled.
                            logger.ErrorFormat("DeduceBackupDestination: *** NOTE We will use default profile share for integrated backup destination. Use profile destination: {0}", userProfileDestination);
                        }
                        // This needs the BackupShare section to have been parsed. If it is
                        // missing, the exception is caught below and the destination fields keep
                        // their profile values.
                        IN_profile.MachineBackupSettings.Destination = IN_profile.BackupShare.BackupShareURL;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DeduceBackupDestination: *** NOTE: Setting Integrated Backup Destination to Device Default Network Share Path");
                        }

                        IN_profile.MachineBackupSettings.DestinationUserName = IN_profile.BackupShare.BackupShareAccountUserName;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DeduceBackupDestination: *** NOTE: Setting Integrated Backup Destination User Name to Device Default Backup Share Account Username.");
                        }

                        IN_profile.MachineBackupSettings.DestinationPassword = IN_profile.BackupShare.BackupShareAccountPassword;

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DeduceBackupDestination: *** NOTE: Setting Integrated Backup Destination Password to Device Default Backup Share Access Password.");
                        }
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat("DeduceBackupDestination: *** NOTE Will use configuration which is provided in the profile for integrated backup destination. Use profile destination: {0}", userProfileDestination);
                        }
                    }


                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("DeduceBackupDestination: *** ERROR " +
                            "Machine Backup Settings object in Profile object was null. " +
                            "Integrated Backup Destination, destination user name and destination password were not set.");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("DeduceBackupDestination: *** ERROR Failed to set: Destination, Destination UserName and Destination Password " +
                        "for Integrated Backup. Error: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Copies attribute values onto the properties of objectToSetValues. A key matches the
        /// property whose ProfileKeyAttribute name equals it exactly. One value is stored as is
        /// (base64-decoded for listed keys); several values are comma-joined for the two source
        /// keys and stored as an empty string for any other key. All values are set as strings. Any
        /// exception stops the rest of the section, but properties already set keep their values.
        /// </summary>
        private void ProcessSingleValueItems(string sectinoName,
            SingleValueConfigItem[] singleValueItems,
            PropertyInfo[] propertyInfos,
            Object objectToSetValues)
        {
            try
            {
                // NOTE: we need these because these 2 MUST BE combined. 
                //       ALL ELSE MUST BE ONLY ONE VALUE. 
                string SOURCES_KEY = "Profile.Sources";
                // Both spellings of the sources key are accepted for joining. The comparison is
                // case-sensitive, so other casings of these keys fall through to the empty-string
                // case.
                string SOURCES_KEY_IDS = "sources";

                logger.InfoFormat(" Processing section from XML: {0}", sectinoName);
                logger.InfoFormat(" -----------------------------------------------------");

                // Counts matched keys whose value was set, including those set to an empty string.
                // A key appearing in two items counts twice while the later value overwrites the
                // property, so the count is only a rough check against the property count.
                int attributesUsed = 0;
                // A null array throws NullReferenceException, which is caught below; every caller
                // in this reader checks for null before calling.
                foreach (SingleValueConfigItem itm in singleValueItems)
                {
                    logger.InfoFormat(" \t -----------------------------------------------------------------");
                    logger.InfoFormat(" \t Processing single value items for: " + itm.getName());
                    logger.InfoFormat(" \t -----------------------------------------------------------------");

                    IList attribs = itm.getAttributes();

                    if (attribs != null)
                    {
                        // The non-generic IList is enumerated as KeyValuePair<string, string[]>;
                        // an element of any other type throws InvalidCastException, which the
                        // outer catch logs.
                        foreach (KeyValuePair<string, string[]> pair in attribs)
                        {
                            // NOTE: 
                            //      Over here we are sorting out settings we should 
                            //      call and attributes we should use.

                            PropertyInfo propertyInfo = getPropertyForKey(propertyInfos, pair.Key.ToString());



                            if (propertyInfo != null)
                            {
                                String[] value = pair.Value;

                                if (value.Length >= 0)
                                {
                                    // Stays empty unless the sources join below runs; the final
                                    // log line uses it for multi-value keys.
                                    string someSourceString = string.Empty;

                                    //----------------------------------
                                    // Stack multiple items into one object
                                    //  so we can pass it with a comma delimiter
                                    //----------------------------------
                                    if (value.Length == 1)
                                    {

                                        //-------------------
                                        // ONE DATA ELEMENT used (THIS will be the most common way of doing things.)
                                        //-------------------

                                        if (m_parseHelper.isKeyInBase64List(pair.Key.ToString()))
                                        {
                                            try
                                            {
                                                // The value is decoded through
                                                // Utility.Base64DecodeUTF8. If decoding throws, the
                                                // catch stores the raw encoded string instead, so
                                                // the property is always set for a listed key.
                                                propertyInfo.SetValue(objectToSetValues, Utility.Base64DecodeUTF8(value[0]), null);
                                            }
                                            catch
                                            {
                                                if (logger.IsErrorEnabled)
                                                {
                                                    logger.ErrorFormat("Base64Decode Parameter: *** ERROR Failed to base64Decode for key: {0}", pair.Key.ToString());
                                                    logger.Error("Base64Decode Parameter: *** ERROR Using raw undecoded value.");
                                                }

                                                propertyInfo.SetValue(objectToSetValues, value[0], null);
                                            }
                                        }
                                        else
                                        {
                                            propertyInfo.SetValue(objectToSetValues, value[0], null);
                                        }
                                    }
                                    else // end array length == 1
                                    {
                                        // -------------------------------
                                        // FORMAT BY STACKING ALL the sources together. We want them comma delimited.
                                        //
                                        //      Key/Value
                                        //
                                        //      sources/C
                                        //              /E
                                        //              /F
                                        //
                                        //       sources= c,e,f
                                        // -------------------------------
                                        if (value.Length > 1
                                            && (pair.Key.ToString().Equals(SOURCES_KEY)
                                                || pair.Key.ToString().Equals(SOURCES_KEY_IDS)))
                                        {
                                            // Joins the values with commas and no spaces, and with
                                            // no comma after the last value. For example
                                            // ["C","E","F"] becomes "C,E,F", and ["C","E"] becomes
                                            // "C,E".
                                            for (int i = 0; i < value.Length; i++)
                                            {
                                                someSourceString += value[i];

                                                if (i < value.Length - 1)
                                                {
                                                    someSourceString += ",";
                                                }
                                            }

                                            propertyInfo.SetValue(objectToSetValues, someSourceString, null);
                                        }
                                        else
                                        {
                                            //-------------------
                                            // DEFAULT VALUE - value will be a placeholder.
                                            // It has to be sth.
                                            //-------------------
                                            propertyInfo.SetValue(objectToSetValues, string.Empty, null);
                                        }
                                    }


                                    //------------------------
                                    // Log resources for debugging
                                    //------------------------
                                    if (value.Length == 0)
                                    {
                                        logger.InfoFormat(" \t Set single value item: \"\" for Key: {0}", pair.Key.ToString());
                                    }
                                    else if (String.IsNullOrEmpty(value[0]))
                                    {
                                        // Empty values are logged as "" before the masking checks
                                        // run, so an empty secret is logged as empty rather than
                                        // masked.
                                        logger.InfoFormat(" \t Set single value item: \"\" for Key: {0}", pair.Key.ToString());
                                    }
                                    else if (ContainsStringIgnoreCase(pair.Key.ToString(), "password", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Keys containing "password", "EncryptionKey" or
                                        // "secretAccessKey" anywhere, ignoring case, have their
                                        // value masked. For example "AdminPassword" matches at
                                        // index 5. Other single values are logged as received,
                                        // which for base64 keys is the encoded form.
                                        logger.InfoFormat(" \t Set single value item: ******* for Key: {0}", pair.Key.ToString());
                                    }
                                    else if (ContainsStringIgnoreCase(pair.Key.ToString(), "EncryptionKey", StringComparison.OrdinalIgnoreCase))
                                    {
                                        logger.InfoFormat(" \t Set single value item: ******* for Key: {0}", pair.Key.ToString());
                                    }
                                    else if (ContainsStringIgnoreCase(pair.Key.ToString(), "secretAccessKey", StringComparison.OrdinalIgnoreCase))
                                    {
                                        logger.InfoFormat(" \t Set single value item: ******* for Key: {0}", pair.Key.ToString());
                                    }
                                    else if (value.Length == 1)
                                    {
                                        logger.InfoFormat(" \t Set single value item: {0} for Key: {1}", value[0], pair.Key.ToString());
                                    }
                                    else
                                    {
                                        // For a multi-value key other than the sources keys,
                                        // someSourceString is still empty, so the log line shows
                                        // an empty value.
                                        logger.InfoFormat(" \t Set single value item: {0} for Key: {1}", someSourceString, pair.Key.ToString());
                                    }


                                    attributesUsed++;
                                }
                                else if (value == null)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat(" ProcessSingleValueItems: *** ERROR " +
                                            "Failed to get value for Key: {0} because values were null.",
                                            pair.Key.ToString());
                                    }
                                }
                                else
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat(" ProcessSingleValueItems: *** ERROR " +
                                            "Failed to get value for Key: {0} Only a single value is currently supported. Values: {1} ",
                                            pair.Key.ToString(),
                                            value.ToString());
                                    }
                                }
                            }
                            else
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    // A key with no matching ProfileKeyAttribute is skipped and
                                    // not counted, so the property count will exceed the number of
                                    // keys used.
                                    logger.ErrorFormat(" ProcessSingleValueItems: *** ERROR " +
                                        "Failed to return set method for Key: " + pair.Key.ToString());
                                }
                            }
                        }
                    }
                }

                if (logger.IsInfoEnabled)
                {
                    // Compares the number of properties on the target type with the number of keys
                    // set, giving a quick sign of missing or extra data in this section.
                    logger.InfoFormat(" \t *** NOTE: For XML section: {0} we had to process: {1} setters and we processed: {2} setters ",
                        sectinoName, propertyInfos.Length, attributesUsed);
                }


                // Listing runs only when fewer keys were used than there are properties. Extra
                // unmatched keys alone never trigger it.
                if (propertyInfos.Length > attributesUsed)
                {
                    PrintSettersWhichWereNotUsed(propertyInfos, singleValueItems);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    // Logs the stack trace rather than the message. Callers are not told, and the
                    // target object keeps whatever values were set before the failure.
                    logger.ErrorFormat(" ProcessSingleValueItems: *** ERROR : {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Used to print the setters which were not called. 
        /// </summary>
        private void PrintSettersWhichWereNotUsed(PropertyInfo[] propertyInfos, SingleValueConfigItem[] singleValueItems)
        {
            try
            {

                // Each listed property is one whose ProfileKeyAttribute name appears in none of
                // the items' attribute keys. It keeps the value it had before this section was
                // processed.
                logger.InfoFormat(" \t *** NOTE: Starting to print setters which were not called. Data for these setters did not arrive from UI.");

                ProfileKeyAttribute profileKeyAttribute;

                int noCallSetter = 0;
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    // The same attribute lookup as getPropertyForKey, with inherit set to false,
                    // so only attributes declared directly on the property count.
                    profileKeyAttribute = Attribute.GetCustomAttribute(propertyInfo, typeof(ProfileKeyAttribute), false) as ProfileKeyAttribute;

                    if (profileKeyAttribute != null && !String.IsNullOrEmpty(profileKeyAttribute.Name))
                    {
                        bool foundValue = false;
                        // Scans every item's attributes for each property, so the work grows with
                        // properties times items times attributes. A null attribute list throws
                        // here, and the catch stops the listing.
                        foreach (SingleValueConfigItem itm in singleValueItems)
                        {

                            IList attribs_ = itm.getAttributes();

                            foreach (KeyValuePair<string, string[]> pair in attribs_)
                            {

                                // -------------------------
                                // Look for the current setter
                                // -------------------------
                                if (profileKeyAttribute.Name.Equals(pair.Key.ToString()))
                                {
                                    foundValue = true;
                                    // Leaves only the attribute loop; the remaining items are
                                    // still scanned, which does not change the result once
                                    // foundValue is true.
                                    break;
                                }
                            }
                        }

                        if (!foundValue)
                        {
                            noCallSetter++;
                            logger.InfoFormat(" \t {0}: {1}", noCallSetter, profileKeyAttribute.Name);

                        }
                    }
                    else
                    {
                        // Properties with no ProfileKeyAttribute can never be matched by
                        // getPropertyForKey, so they are reported here every time this listing
                        // runs.
                        logger.InfoFormat(" \t *** ERROR: profileKeyAttribute was null for Property Info: {0}", propertyInfo.Name);
                    }
                }

                logger.InfoFormat(" \t *** NOTE: Finished printing setters which were not called.");
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR: Failed to print propety infos. Error: {0}", e.Message);
                }
            }


        }

        /// <summary>
        /// Despite the name, the comparison mode comes from comp; every caller here passes
        /// OrdinalIgnoreCase. A null or empty source or search text returns false rather than
        /// throwing.
        /// </summary>
        public bool ContainsStringIgnoreCase(string source, string toCheck, StringComparison comp)
        {

            if (String.IsNullOrEmpty(toCheck) || String.IsNullOrEmpty(source))
            {
                return false;
            }
            return source.IndexOf(toCheck, comp) >= 0;
        }
        /// <summary>
        /// Gets profile based on the key.
        /// 
        /// </summary>
        private PropertyInfo getPropertyForKey(PropertyInfo[] propertyInfos, String profileKey)
        {
            // Returns the first property whose ProfileKeyAttribute name equals profileKey with an
            // exact, case-sensitive comparison, or null if none matches. GetCustomAttribute throws
            // AmbiguousMatchException if one property carries the attribute more than once.
            ProfileKeyAttribute profileKeyAttribute;

            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                profileKeyAttribute = Attribute.GetCustomAttribute(propertyInfo, typeof(ProfileKeyAttribute), false) as ProfileKeyAttribute;

                if (profileKeyAttribute != null)
                {
                    if (profileKeyAttribute.Name == profileKey)
                    {
                        return propertyInfo;
                    }
                }
            }
            return null;
        }

        //-----------------------------------
        // </PRIVATE>
        //-----------------------------------
    }
}
