/*
 * Defines, for each inventory table, a static holder of string constants. TABLE_NAME gives the
 * table name, the other constants give column names, FIELDS lists the columns in a fixed order,
 * and KEYS lists the columns marked as keys. In every class, each name in a key list also appears
 * in that class's field list. The classes have no methods and no instance state, so only the
 * string values matter to other code. Because they are const, each string is copied into any
 * assembly that uses it when that assembly is compiled, so a changed value reaches other
 * assemblies only after they are rebuilt.
 */
using System;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Names the ComputerSystem table and its columns. FIELDS starts with NetbiosName rather than
    /// Domain, and the table lists no key columns.
    /// </summary>
    public static class ComputerSystemKeys
    {
        public const string TABLE_NAME = "ComputerSystem";
        public const string FIELD_DOMAIN = "Domain";
        public const string FIELD_NETBIOS_NAME = "NetbiosName";
        public const string FIELD_TOTAL_PHYSICAL_MEMORY = "TotalPhysicalMemory";
        public const string FIELD_AMT_UUID = "AMT_UUID";
        public const string FIELD_VERSION = "Version";
        public const string FIELD_MANUFACTURER = "Manufacturer";
        public const string FIELD_MODEL = "Model";
        public const string FIELD_SERIAL_NUMBER = "SerialNumber";
        public const string FIELD_AMT_VERSION = "AMT_Version";
        /// <summary>
        /// The column string is all lower case, as is qstenabled, unlike most names in this class.
        /// Any case-sensitive match has to use exactly this spelling.
        /// </summary>
        public const string FIELD_WIRELESS_MANAGEMENT_STATE = "wirelessmanagementstate";
        public const string FIELD_SYSTEM_TYPE = "SystemType";
		public const string FIELD_POPULATED_MEMORY_SLOTS = "PopulatedMemory_Slots";
		public const string FIELD_TOTAL_MEMORY_SLOTS = "TotalMemory_Slots";
    	public const string FIELD_CHASSIS_TYPE = "ChassisType";
        /// <summary>
        /// Holds the same string as VMwareAboutInfoKeys.HOSTID. Each class names a HostID column in
        /// its own table, and each keeps its own copy of the constant.
        /// </summary>
        public const string FIELD_VMWARE_HOST_UUID = "HostID";
        /// <summary>
        /// Same spelling as VMwareDatastoreKeys.UUID. VMwareManagedGuestsKeys.UUID is Uuid instead,
        /// which differs only in case.
        /// </summary>
        public const string FIELD_VMWARE_UUID = "UUID";
        public const string FIELD_QST_ENABLED = "qstenabled";
        /// <summary>
        /// The elements are const strings, so the array is complete as soon as the class is
        /// initialised and cannot pick up a null from the order of static initialisers. readonly
        /// protects only the array reference: any caller can still overwrite its elements, and that
        /// would change the list for every user.
        /// </summary>
        public static readonly string[] FIELDS = new string[] { FIELD_NETBIOS_NAME,
                                                                FIELD_DOMAIN,
                                                                FIELD_TOTAL_PHYSICAL_MEMORY,
                                                                FIELD_AMT_UUID,
                                                                FIELD_VERSION,
                                                                FIELD_MANUFACTURER,
                                                                FIELD_MODEL,
                                                                FIELD_SERIAL_NUMBER,
                                                                FIELD_AMT_VERSION,
                                                                FIELD_WIRELESS_MANAGEMENT_STATE,
                                                                FIELD_SYSTEM_TYPE,
                                                                FIELD_POPULATED_MEMORY_SLOTS,
                                                                FIELD_TOTAL_MEMORY_SLOTS,
																FIELD_CHASSIS_TYPE,
																FIELD_VMWARE_UUID
                                                              };

        /// <summary>
        /// An empty array rather than null. A loop over KEYS runs zero times and KEYS.Length is 0,
        /// so code reading it needs no null check.
        /// </summary>
        public static readonly string[] KEYS = new string[0];
    }

    /// <summary>
    /// Names the OperatingSystem table and its columns, including licence, install date and
    /// publisher columns placed after the uptime columns.
    /// </summary>
    public static class OperatingSystemKeys
    {
        public const string TABLE_NAME = "OperatingSystem";
        public const string FIELD_REPORTED_OS = "ReportedOS";
        public const string FIELD_CSD_VERSION = "CSDVersion";
        public const string FIELD_SERVICE_PACK_MAJOR = "ServicePackMajor";
        public const string FIELD_SERVICE_PACK_MINOR = "ServicePackMinor";
        /// <summary>
        /// The same string as ComputerSystemKeys.FIELD_SERIAL_NUMBER, but declared separately here,
        /// so changing one constant leaves the other unchanged.
        /// </summary>
        public const string FIELD_SERIAL_NUMBER = "SerialNumber";
        public const string FIELD_VERSION = "Version";
        public const string FIELD_OS_TYPE = "OSType";
        public const string FIELD_OS_ARCHITECTURE = "OSArchitecture";
        public const string FIELD_OPERATING_SYSTEM_SKU = "OperatingSystemSKU";
        public const string FIELD_OS_PRODUCT_SUITE = "OSProductSuite";
        public const string FIELD_OTHER_TYPE_DESCRIPTION = "OtherTypeDescription";
        public const string FIELD_SUITE_MASK = "SuiteMask";
        public const string FIELD_LAST_BOOT_UP_TIME = "LastBootUpTime";
        public const string FIELD_TIME_SYSTEM_UP = "TimeSystemUp";

		// CROS-53 - obtain license key and type
		public const string FIELD_LICENSE_KEY = "LicenseKey";
		public const string FIELD_LICENSE_TYPE = "LicenseType";
        public const string FIELD_PUBLISHER = "Publisher";
        public const string FIELD_INSTALL_DATE = "InstallDate";

        /// <summary>
        /// A column value, not a column name. It does not appear in FIELDS, and it contains spaces,
        /// which no column name in this class does.
        /// </summary>
        public const string VALUE_OTHER_OPERATING_SYSTEM = "Other Operating System";

        /// <summary>
        /// Follows declaration order except that InstallDate comes before Publisher. Code that
        /// pairs values with columns by position depends on this exact order.
        /// </summary>
        public static readonly string[] FIELDS = new string[] { FIELD_REPORTED_OS,
                                                                FIELD_CSD_VERSION,
                                                                FIELD_SERVICE_PACK_MAJOR,
                                                                FIELD_SERVICE_PACK_MINOR,
                                                                FIELD_SERIAL_NUMBER,
                                                                FIELD_VERSION,
                                                                FIELD_OS_TYPE,
                                                                FIELD_OS_ARCHITECTURE,
                                                                FIELD_OPERATING_SYSTEM_SKU,
                                                                FIELD_OS_PRODUCT_SUITE,
                                                                FIELD_OTHER_TYPE_DESCRIPTION,
                                                                FIELD_SUITE_MASK,
                                                                FIELD_LAST_BOOT_UP_TIME,
                                                                FIELD_TIME_SYSTEM_UP,
																FIELD_LICENSE_KEY,
																FIELD_LICENSE_TYPE,
                                                                FIELD_INSTALL_DATE,
                                                                FIELD_PUBLISHER
                                                              };

        /// <summary>
        /// Empty, like ComputerSystemKeys.KEYS, so this table lists no key columns.
        /// </summary>
        public static readonly string[] KEYS = new string[0];
    }

    /// <summary>
    /// Describes the osfeatures table. Its field list holds just the two columns pkey and pvalue,
    /// and only pkey is listed as a key.
    /// </summary>
    public static class OsfeaturesmKeys
    {
        public const string TABLE_NAME = "osfeatures";
        public const string FIELD_POWERSHELLVERSION = "PowerShellVersion";
        public const string FIELD_DOTNET_4_VERSION = "Dotnet_4_Version";
        public const string FIELD_DOTNET_2_VERSION = "Dotnet_2_Version";
        /// <summary>
        /// These two constants are column names (pkey and pvalue), and they are the only entries in
        /// FIELDS and KEYS for this class.
        /// </summary>
        public const string PKEY_NAME = "pkey";
        public const string PKEY_VALUE = "pvalue";
        public static readonly string[] FIELDS = new string[] { PKEY_NAME,
                                                              PKEY_VALUE
                                                            };

        public static readonly string[] KEYS = new string[] { PKEY_NAME };
    }

    /// <summary>
    /// Names the NetworkAdapter table. The column string for speed is SpeedMb, and it lists two key
    /// columns.
    /// </summary>
    public static class NetworkAdapterKeys
    {
        public const string TABLE_NAME = "NetworkAdapter";
        public const string FIELD_ADAPTER_ID = "AdapterID";
        public const string FIELD_MAC_ADDRESS = "MACAddress";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_WAKEONLAN = "WakeOnLan";
        public const string FIELD_SPEED = "SpeedMb";
        public const string FIELD_ADAPTERTYPE = "AdapterType";
        public static readonly string[] FIELDS = new string[] { FIELD_MAC_ADDRESS,
                                                                FIELD_ADAPTER_ID,
                                                                FIELD_DESCRIPTION,
                                                                FIELD_WAKEONLAN,
                                                                FIELD_SPEED,
                                                                FIELD_ADAPTERTYPE
                                                              };

        /// <summary>
        /// Lists MACAddress first and AdapterID second. Both also appear in FIELDS, where
        /// MACAddress likewise comes first.
        /// </summary>
        public static readonly string[] KEYS = new string[] { FIELD_MAC_ADDRESS, FIELD_ADAPTER_ID };
    }

    /// <summary>
    /// Names the NetworkAdapterConfiguration table. It shares the strings MACAddress, Description
    /// and AdapterType with NetworkAdapterKeys, each class keeping its own copies.
    /// </summary>
    public static class NetworkAdapterConfigurationKeys
    {
        public const string TABLE_NAME = "NetworkAdapterConfiguration";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_IP_ADDRESS = "IPAddresses";
        public const string FIELD_HOST_NAME = "HostName";
        public const string FIELD_MAC_ADDRESS = "MACAddress";
        public const string FIELD_GATEWAY = "Gateway";
        /// <summary>
        /// The column string is DNSServer, not a domain name. Trace this column by its value rather
        /// than by the constant's name.
        /// </summary>
        public const string FIELD_DNS_DOMAIN = "DNSServer";
        public const string FIELD_DHCP_SERVER = "DHCPServer";
        public const string FIELD_ADAPTERTYPE = "AdapterType";
        public static readonly string[] FIELDS = new string[] { FIELD_MAC_ADDRESS,
                                                                FIELD_IP_ADDRESS,
                                                                FIELD_DESCRIPTION,
                                                                FIELD_HOST_NAME,
                                                                FIELD_GATEWAY,
                                                                FIELD_DNS_DOMAIN,
                                                                FIELD_DHCP_SERVER,
                                                                FIELD_ADAPTERTYPE
                                                              };

        /// <summary>
        /// Three columns are listed as keys: MACAddress, IPAddresses and AdapterType. Description,
        /// HostName and the gateway and server columns are not.
        /// </summary>
        public static readonly string[] KEYS = new string[] { FIELD_MAC_ADDRESS, FIELD_IP_ADDRESS, FIELD_ADAPTERTYPE };
    }

    /// <summary>
    /// Names the Processor table and its columns. CPUID is first in FIELDS and is the only key.
    /// </summary>
    public static class ProcessorKeys
    {
        public const string TABLE_NAME = "Processor";
        public const string FIELD_CPU_ID = "CPUID";
        public const string FIELD_MAX_CLOCK_SPEED = "MaxClockSpeed";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_NAME = "Name";
        public const string FIELD_PROCESSOR_ID = "ProcessorID";
        public const string FIELD_PROCESSOR_TYPE = "ProcessorType";
        public const string FIELD_NUM_CPU_CORES = "NumberCpuCores";
        public const string FIELD_VENDOR = "Vendor";
        public const string FIELD_ARCHITECTURE = "Architecture";

        public static readonly string[] FIELDS = new string[] { FIELD_CPU_ID,
                                                                FIELD_MAX_CLOCK_SPEED,
                                                                FIELD_DESCRIPTION,
                                                                FIELD_NAME,
                                                                FIELD_PROCESSOR_ID,
                                                                FIELD_PROCESSOR_TYPE,
                                                                FIELD_NUM_CPU_CORES,
                                                                FIELD_VENDOR
                                                              };

        public static readonly string[] KEYS = new string[] { FIELD_CPU_ID };
    }

    /// <summary>
    /// Names the Application table. Licence and installation date columns follow the display name,
    /// version, publisher and product id.
    /// </summary>
    public static class ApplicationKeys
    {
        public const string TABLE_NAME = "Application";
        public const string FIELD_DISPLAY_NAME = "DisplayName";
        public const string FIELD_PUBLISHER = "Publisher";
        public const string FIELD_VERSION = "Version";
        public const string FIELD_PRODUCT_ID = "ProductId";
		public const string FIELD_LICENSE_KEY = "LicenseKey";
		public const string FIELD_LICENSE_TYPE = "LicenseType";
		public const string FIELD_INSTALLATION_DATE = "InstallationDate";
        public static readonly string[] FIELDS =
                                        new string[] { FIELD_DISPLAY_NAME,
                                                       FIELD_VERSION,
                                                       FIELD_PUBLISHER,
                                                       FIELD_PRODUCT_ID,
													   FIELD_LICENSE_KEY,
													   FIELD_LICENSE_TYPE,
													   FIELD_INSTALLATION_DATE
                                        };

        /// <summary>
        /// Holds every FIELDS entry except Publisher, in FIELDS order with Publisher left out.
        /// </summary>
        public static readonly string[] KEYS =
                      new string[] { FIELD_DISPLAY_NAME,
                                     FIELD_VERSION,
                                     FIELD_PRODUCT_ID,
                                     FIELD_LICENSE_KEY,
                                     FIELD_LICENSE_TYPE,
                                     FIELD_INSTALLATION_DATE
                      };
    }

    /// <summary>
    /// Names the lastloggedinuser table. Its three columns are all lower case, and it lists no
    /// keys.
    /// </summary>
    public static class LastLoginUserKeys
    {
        public const string TABLE_NAME = "lastloggedinuser";
        public const string FIELD_USER_NAME = "username";
        public const string FIELD_USER_DOMAIN = "userdomain";
        public const string FIELD_STILL_LOGGED_IN = "stillloggedin";
        public static readonly string[] FIELDS =
            new string[] { FIELD_USER_NAME, FIELD_USER_DOMAIN, FIELD_STILL_LOGGED_IN };

        public static readonly string[] KEYS = new string[0];
    }

    /// <summary>
    /// Uses the same username and userdomain strings as LastLoginUserKeys, but in the
    /// currentloggedinuser table and without stillloggedin. It also lists no keys.
    /// </summary>
    public static class CurrentLoginUserKeys
    {
        public const string TABLE_NAME = "currentloggedinuser";
        public const string FIELD_USER_NAME = "username";
        public const string FIELD_USER_DOMAIN = "userdomain";
        public static readonly string[] FIELDS =
            new string[] { FIELD_USER_NAME, FIELD_USER_DOMAIN };

        public static readonly string[] KEYS = new string[0];
    }

    /// <summary>
    /// Names the FolderForShare table. ShareName is the key column and Path is the other column.
    /// </summary>
    public static class FolderForShareKeys
    {
        public const string TABLE_NAME = "FolderForShare";
        public const string FIELD_SHARE_NAME = "ShareName";
        public const string FIELD_PATH = "Path";
        public static readonly string[] FIELDS =
            new string[] { FIELD_SHARE_NAME, FIELD_PATH };

        public static readonly string[] KEYS = new string[] { FIELD_SHARE_NAME };
    }

    /// <summary>
    /// Names the MappedDrive table. DriveName is the key column and RemotePath is the other column.
    /// </summary>
    public static class MappedDriveKeys
    {
        public const string TABLE_NAME = "MappedDrive";
        public const string FIELD_DRIVE_NAME = "DriveName";
        public const string FIELD_REMOTE_PATH = "RemotePath";
        public static readonly string[] FIELDS =
            new string[] { FIELD_DRIVE_NAME, FIELD_REMOTE_PATH };

        public static readonly string[] KEYS = new string[] { FIELD_DRIVE_NAME };
    }

    /// <summary>
    /// Names the PageFile table. FileName is the key column and FileSize is the other column.
    /// </summary>
    public static class PageFileKeys
    {
        public const string TABLE_NAME = "PageFile";
        public const string FIELD_FILE_NAME = "FileName";
        public const string FIELD_FILE_SIZE = "FileSize";
        public static readonly string[] FIELDS =
            new string[] { FIELD_FILE_NAME, FIELD_FILE_SIZE };

        public static readonly string[] KEYS = new string[] { FIELD_FILE_NAME };
    }

    /// <summary>
    /// Names the Patch table. Instead of a single KEYS member it has two key lists, KEYS_AGENT and
    /// KEYS_PROBE, so any reader of this class must choose one of them by name.
    /// </summary>
    public static class CimPatchKeys
    {
        public const string TABLE_NAME = "Patch";
        public const string FIELD_TITLE = "Title";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_PRODUCTS = "Products";
        public const string FIELD_KB_ARTICLE_IDS = "KBArticleIDs";
        public const string FIELD_MORE_INFO_URLS = "MoreInfoURLs";
        public const string FIELD_CATEGORY = "Category";
        public const string FIELD_INSTALLATION_RESULT = "InstallationResult";
        public const string FIELD_RELEASE_DATE = "ReleaseDate";
        public const string FIELD_INSTALLED_DATE = "InstalledDate";
        public const string FIELD_UPDATE_ID = "UpdateID";

        /// <summary>
        /// UpdateID comes first here even though it is declared last. Code that pairs values with
        /// columns by position follows this order.
        /// </summary>
        public static readonly string[] FIELDS =
            new string[] { FIELD_UPDATE_ID, FIELD_TITLE, FIELD_DESCRIPTION, FIELD_PRODUCTS, FIELD_KB_ARTICLE_IDS,
                           FIELD_MORE_INFO_URLS, FIELD_CATEGORY, FIELD_INSTALLATION_RESULT, FIELD_RELEASE_DATE, FIELD_INSTALLED_DATE};

        public static readonly string[] KEYS_AGENT = new string[] { FIELD_UPDATE_ID };
        /// <summary>
        /// Uses Description as the only key column, whereas KEYS_AGENT uses UpdateID. The same
        /// table therefore has two different key columns depending on which list is read.
        /// </summary>
        public static readonly string[] KEYS_PROBE = new string[] { FIELD_DESCRIPTION };
    }

    /// <summary>
    /// Names the patch_other table. It has the same column strings as the Patch table minus
    /// UpdateID.
    /// </summary>
    public static class CimPatchOtherKeys
    {
        public const string TABLE_NAME = "patch_other";
        public const string FIELD_TITLE = "Title";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_PRODUCTS = "Products";
        public const string FIELD_KB_ARTICLE_IDS = "KBArticleIDs";
        public const string FIELD_MORE_INFO_URLS = "MoreInfoURLs";
        public const string FIELD_CATEGORY = "Category";
        public const string FIELD_INSTALLATION_RESULT = "InstallationResult";
        public const string FIELD_RELEASE_DATE = "ReleaseDate";
        public const string FIELD_INSTALLED_DATE = "InstalledDate";

        public static readonly string[] FIELDS =
            new string[] { FIELD_TITLE, FIELD_DESCRIPTION, FIELD_PRODUCTS, FIELD_KB_ARTICLE_IDS,
                           FIELD_MORE_INFO_URLS, FIELD_CATEGORY, FIELD_INSTALLATION_RESULT, FIELD_RELEASE_DATE, FIELD_INSTALLED_DATE};

        /// <summary>
        /// Both key arrays hold KBArticleIDs then Description. They are separate array objects, so
        /// overwriting an element in one leaves the other unchanged.
        /// </summary>
        public static readonly string[] KEYS_AGENT = new string[] { FIELD_KB_ARTICLE_IDS, FIELD_DESCRIPTION };
        public static readonly string[] KEYS_PROBE = new string[] { FIELD_KB_ARTICLE_IDS, FIELD_DESCRIPTION };
    }

    /// <summary>
    /// Names the patch_needed table. Its one column, patchguid, is both the whole field list and
    /// the key.
    /// </summary>
    public static class CimPatchNeeded
    {
        public const string TABLE_NAME = "patch_needed";
        public const string FIELD_PATCH_GUID = "patchguid";
        public static readonly string[] FIELDS = new string[] { FIELD_PATCH_GUID };

        public static readonly string[] KEYS = new string[] { FIELD_PATCH_GUID };
    }

    /// <summary>
    /// Names the VideoController table. VideoControllerID is the key and is listed first in FIELDS.
    /// </summary>
    public static class VideoControllerKeys
    {
        public const string TABLE_NAME = "VideoController";
        public const string FIELD_VIDEO_CONTROLLER_ID = "VideoControllerID";
        public const string FIELD_ADAPTER_RAM = "AdapterRAM";
        public const string FIELD_NAME = "Name";
        public const string FIELD_DESCRIPTION = "Description";

        public static readonly string[] FIELDS =
            new string[] { FIELD_VIDEO_CONTROLLER_ID, FIELD_ADAPTER_RAM, FIELD_NAME, FIELD_DESCRIPTION };

        public static readonly string[] KEYS = new string[] { FIELD_VIDEO_CONTROLLER_ID };
    }

    /// <summary>
    /// Mixes String and string, which are the same System.String type. The constants behave
    /// identically either way.
    /// </summary>
    public static class MediaAccessDeviceKeys
    {
        public const String TABLE_NAME = "MediaAccessDevice";
        public const string FIELD_UNIQUE_ID = "UniqueID";
        public const String FIELD_CAPABILITIES = "Capabilities";
        public const String FIELD_CAPACITY = "Capacity";
        public const String FIELD_MEDIA_TYPE = "MediaType";
        public const String FIELD_MODEL_NUMBER = "ModelNumber";
        public const String FIELD_SERIAL_NUMBER = "SerialNumber";
        public const String FIELD_VENDOR = "Vendor";
        /// <summary>
        /// The column string is drive_name, lower case with an underscore, unlike the other column
        /// names in this class.
        /// </summary>
        public const String FIELD_NAME = "drive_name";

        public static readonly String[] FIELDS = new String[] {
                    FIELD_UNIQUE_ID    
                    , FIELD_CAPABILITIES    
                    , FIELD_CAPACITY     
                    , FIELD_MEDIA_TYPE   
                    , FIELD_MODEL_NUMBER 
                    , FIELD_SERIAL_NUMBER
                    , FIELD_VENDOR   
                    , FIELD_NAME
        };

        /// <summary>
        /// UniqueID alone is the key. Serial number, model and the other columns are not key
        /// columns.
        /// </summary>
        public static readonly String[] KEYS = new String[] { FIELD_UNIQUE_ID };
    }

    /// <summary>
    /// Names the LogicalDevice table. Its FIELDS uses the brace initialiser without new, which
    /// builds the same string array as the longer form.
    /// </summary>
    public static class LogicalDeviceKeys
    {
        public const String TABLE_NAME = "LogicalDevice";
        public const string FIELD_VOLUME_NAME = "VolumeName";
        public const string FIELD_MAX_CAPACITY = "MaxCapacity";
        public const string FIELD_PROVIDER_NAME = "ProviderName";
        public const string FIELD_DRIVE_TYPE = "DriveType";
        public const string FIELD_STORAGE_SNMP_INDEX = "StorageSNMPIndex";

        public static readonly string[] FIELDS =
        {
            FIELD_VOLUME_NAME, FIELD_MAX_CAPACITY, FIELD_PROVIDER_NAME, FIELD_DRIVE_TYPE, FIELD_STORAGE_SNMP_INDEX
        };

        /// <summary>
        /// VolumeName alone is the key column for this table.
        /// </summary>
        public static readonly string[] KEYS = new String[] { FIELD_VOLUME_NAME};
    }

    /// <summary>
    /// The table string is CIMService, which differs from the class name. ServiceName is the only
    /// key column.
    /// </summary>
    public static class ServiceKeys
    {
        public const String TABLE_NAME = "CIMService";
        public const string FIELD_SERVICE_NAME = "ServiceName";
        public const string FIELD_EXECUTABLE_NAME = "ExecutableName";
        public const string FIELD_STARTUP_TYPE = "StartupType";
        public const string FIELD_USER_ACCOUNT = "UserAccount";
        public const string FIELD_CAPTION = "Caption";
        public const string FIELD_SW_RUN_SNMP_INDEX = "SWRunSNMPindex";

        public static readonly string[] FIELDS =
        {
            FIELD_SERVICE_NAME, FIELD_EXECUTABLE_NAME, FIELD_STARTUP_TYPE, FIELD_USER_ACCOUNT, FIELD_CAPTION, FIELD_SW_RUN_SNMP_INDEX
        };

        public static readonly string[] KEYS = new String[] { FIELD_SERVICE_NAME};
    }

    /// <summary>
    /// Names the Battery table. FIELDS lists BatteryName before BatteryDeviceID, and BatteryName is
    /// the only key.
    /// </summary>
    public static class BatteryKeys
    {
        public const String TABLE_NAME = "Battery";
        public const string FIELD_DEVICE_ID = "BatteryDeviceID";
        public const string FIELD_BATTERY_NAME = "BatteryName";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_CHEMISTRY = "Chemistry";
        public const string FIELD_DESIGN_VOLTAGE = "DesignVoltage";
        public const string FIELD_DESIGN_CAPACITY = "DesignCapacity";
        public const string FIELD_LOCATION = "Location";
        public const string FIELD_MANUFACTURER = "Manufacturer";
        /// <summary>
        /// The column string is ManufacturerDate. Match it by this exact value.
        /// </summary>
        public const string FIELD_MANUFACTUREDATE = "ManufacturerDate";

        public static readonly string[] FIELDS =
        {
            FIELD_BATTERY_NAME, FIELD_DEVICE_ID, FIELD_DESCRIPTION, FIELD_CHEMISTRY, FIELD_DESIGN_VOLTAGE,
            FIELD_DESIGN_CAPACITY, FIELD_LOCATION, FIELD_MANUFACTURER, FIELD_MANUFACTUREDATE
        };

        public static readonly string[] KEYS = new String[] { FIELD_BATTERY_NAME};
    }

    /// <summary>
    /// Names the Motherboard table. It lists no key columns.
    /// </summary>
    public static class MotherboardKeys
    {
        public const String TABLE_NAME = "Motherboard";
        public const string FIELD_MANUFACTURER = "Manufacturer";
        public const string FIELD_PRODUCT = "Product";
        public const string FIELD_VERSION = "Version";
        public const string FIELD_SERIAL_NUMBER = "SerialNumber";
        /// <summary>
        /// The column string is BiosVersion.
        /// </summary>
        public const string FIELD_BIOS_NUMBER = "BiosVersion";

        public static readonly string[] FIELDS =
        {
            FIELD_PRODUCT, FIELD_MANUFACTURER, FIELD_VERSION, FIELD_SERIAL_NUMBER, FIELD_BIOS_NUMBER
        };

        public static readonly string[] KEYS = new String[0];
    }

    /// <summary>
    /// Names the amtwirelessprofiles table, whose column names are all lower case.
    /// </summary>
    public static class WirelessProfileKeys
    {
        public const string TABLE_NAME = "amtwirelessprofiles";
        public const string FIELD_PROFILE_NAME = "profilename";
        public const string FIELD_SSID = "ssid";
        public const string FIELD_AUTHENTICATION_TYPE = "authenticationtype";

        public const string FIELD_ENCRYPTION_TYPE = "encryptiontype";

        public const string FIELD_PRIORITY = "priority";
        public const string FIELD_PASS_PHRASE = "passphrase";


        public static readonly string[] FIELDS =
        {
            FIELD_PROFILE_NAME, FIELD_SSID, FIELD_AUTHENTICATION_TYPE, FIELD_ENCRYPTION_TYPE, FIELD_PRIORITY, FIELD_PASS_PHRASE
        };

        /// <summary>
        /// Written as new String[] { }, which gives an empty array just like new string[0]
        /// elsewhere. This table lists no key columns.
        /// </summary>
        public static readonly string[] KEYS = new String[] { };
    }

    /// <summary>
    /// Names the intelraid table. Its names are all lower case, and controllername is the only key
    /// column.
    /// </summary>
    public static class RAIDKeys
    {
        public const string TABLE_NAME = "intelraid";
        public const string FIELD_CONTROLLER_NAME = "controllername";
        public const string FIELD_SERIAL_NUMBER = "serialnumber";

        public static readonly string[] FIELDS =
        {
            FIELD_CONTROLLER_NAME,FIELD_SERIAL_NUMBER
        };

        public static readonly string[] KEYS = new String[] { FIELD_CONTROLLER_NAME};
    }

    /// <summary>
    /// Names the Interface table. The key column ifIndex is listed first in FIELDS and starts with
    /// a lower-case letter.
    /// </summary>
    public static class InterfaceKeys
    {
        public const string TABLE_NAME = "Interface";
        public const string FIELD_INTERFACE_PORT = "InterfacePort";
        public const string FIELD_INTERFACE_TYPE_ID = "InterfaceTypeID";
        public const string FIELD_IF_INDEX = "ifIndex";

        public static readonly string[] FIELDS =
        {
            FIELD_IF_INDEX, FIELD_INTERFACE_PORT, FIELD_INTERFACE_TYPE_ID
        };

        public static readonly string[] KEYS = new String[] { FIELD_IF_INDEX };
    }

    /// <summary>
    /// The table string and the FIELD_MIB_OID column string are both MIBOID. Which one a given use
    /// means depends on the constant referenced, not on the text.
    /// </summary>
    public static class MIBKeys
    {
        public const string TABLE_NAME = "MIBOID";
        public const string FIELD_MIB_OID = "MIBOID";
        public const string FIELD_INDEX = "Index";
        public const string FIELD_VALUE = "Value";

        public static readonly string[] FIELDS =
        {
            FIELD_MIB_OID, FIELD_INDEX, FIELD_VALUE
        };

        /// <summary>
        /// The key is made of two columns, MIBOID then Index. Value is the only column left out of
        /// it.
        /// </summary>
        public static readonly string[] KEYS = new String[] { FIELD_MIB_OID, FIELD_INDEX };
    }

	/// <summary>
	/// The table string and the FIELD_PORT column string are both Port.
	/// </summary>
	public static class PortsKeys
	{
		public const string TABLE_NAME = "Port";
		public const string FIELD_PORT = "Port";
		public const string FIELD_SERVICE_NAME = "ServiceName";

		public static readonly string[] FIELDS =
		{
			FIELD_PORT, FIELD_SERVICE_NAME
		};

		public static readonly string[] KEYS = new String[] { FIELD_PORT };
	}

    /// <summary>
    /// A non-static class holding only static members, so it can be instantiated although it has no
    /// instance state. It describes two tables, BackupJob and BackupDiscoConfig, each with its own
    /// field and key lists.
    /// </summary>
    public class BackupKeys
    {
        /// <summary>
        /// These two strings appear in neither field list below, and neither is a table name.
        /// </summary>
        public const string DISCOVERY_TYPE_BACKUP_EXEC = "BackupExec";
        public const string DISCOVERY_TYPE_XILOCORE_ASIGRA = "XABackup";
        public const string TABLE_NAME_BACKUP_DATA = "BackupJob";
        public const string TABLE_NAME_BACKUP_CONFIG = "BackupDiscoConfig";

        //Backup Job
        public const string BACKUP_JOBTYPE = "JobType";
        /// <summary>
        /// Holds the same string as BACKUP_CONFIG_DISCOVERYTYPE, so both backup tables have a
        /// DiscoveryType column.
        /// </summary>
        public const string BACKUP_DISCOVERYTYPE = "DiscoveryType";
        public const string BACKUP_JOBGUID = "JobGuid";
        public const string BACKUP_JOBNAME = "JobName";
        public const string BACKUP_DEVICENAME = "DeviceName";
        public const string BACKUP_SETDESC = "SetDesc";
        public const string BACKUP_JOBSCHEDULE = "JobSchedule";
        public const string BACKUP_CURSTAT = "CurStat";
        public const string BACKUP_PREVSTAT = "PrevStat";

        //Backup Discovery Config
        public const string BACKUP_CONFIG_DISCOVERYTYPE = "DiscoveryType";
        public const string BACKUP_CONFIG_TARGETURI = "TargetURI";
        public const string BACKUP_CONFIG_INSTANCE = "Instance";
        public const string BACKUP_CONFIG_DBNAME = "DBName";
        public const string BACKUP_CONFIG_PORT = "Port";
        public const string BACKUP_CONFIG_ACCOUNT = "Account";
        public const string BACKUP_CONFIG_PASSWORD = "Password";
        public const string BACKUP_CONFIG_JOBTYPES = "JobTypes";

        /// <summary>
        /// Starts with DiscoveryType and then JobType, although JobType is declared first.
        /// </summary>
        public static readonly string[] BACKUPSET_FIELDS =
        {
            BACKUP_DISCOVERYTYPE, BACKUP_JOBTYPE, BACKUP_JOBGUID, BACKUP_JOBNAME, BACKUP_DEVICENAME,
            BACKUP_SETDESC, BACKUP_JOBSCHEDULE, BACKUP_CURSTAT, BACKUP_PREVSTAT
        };

        public static readonly string[] BACKUPCONFIG_FIELDS = 
        {
            BACKUP_CONFIG_DISCOVERYTYPE,BACKUP_CONFIG_TARGETURI, BACKUP_CONFIG_INSTANCE, BACKUP_CONFIG_DBNAME, 
            BACKUP_CONFIG_PORT, BACKUP_CONFIG_ACCOUNT, BACKUP_CONFIG_PASSWORD, BACKUP_CONFIG_JOBTYPES
        };

        /// <summary>
        /// Job rows list DiscoveryType and JobGuid as keys, while config rows list DiscoveryType
        /// alone.
        /// </summary>
        public static readonly string[] BACKUPSET_KEYS = new String[] { BACKUP_DISCOVERYTYPE, BACKUP_JOBGUID };
        public static readonly string[] BACKUPCONFIG_KEYS = new String[] { BACKUP_CONFIG_DISCOVERYTYPE };
    }

    /// <summary>
    /// Names the USBDevice table. Caption is the only key column.
    /// </summary>
    public class USBDeviceKeys
    {
        public const string TABLE_NAME = "USBDevice";
        public const string FIELD_CAPTION = "Caption";
        public const string FIELD_MANUFACTURER = "Manufacturer";
        public const string FIELD_STATUS = "Status";

        public static readonly string[] FIELDS =
        {
            FIELD_CAPTION, FIELD_MANUFACTURER, FIELD_STATUS
        };

        public static readonly string[] KEYS = new String[] { FIELD_CAPTION };
    }

    /// <summary>
    /// Names the BIOS table. Unlike most classes here, its column constants have no FIELD_ prefix.
    /// SerialNumber is the only key column.
    /// </summary>
    public class BIOSKeys
    {
        public const String TABLE_NAME = "BIOS";
        public const string CURRENT_LANGUAGE = "CurrentLanguage";
        public const string MANUFACTURER = "Manufacturer";
        public const string RELEASE_DATE = "ReleaseDate";
        public const string SERIAL_NUMBER = "SerialNumber";
        /// <summary>
        /// The column string is SMBIOSBIOSVersion, and SMBIOSVersion below is a different column.
        /// </summary>
        public const string BIOS_VERSION = "SMBIOSBIOSVersion";
        public const string BIOS_MAJOR_VERSION = "SMBIOSMajorVersion";
        public const string BIOS_MINOR_VERSION = "SMBIOSMinorVersion";
        public const string SMBIOS_VERSION = "SMBIOSVersion";

        public static readonly string[] FIELDS =
        {
            CURRENT_LANGUAGE, MANUFACTURER, RELEASE_DATE, SERIAL_NUMBER, BIOS_VERSION, SMBIOS_VERSION
        };

        public static readonly string[] KEYS = new String[] { SERIAL_NUMBER };
    }

    /// <summary>
    /// Names the ServerFeature table. ID is the key column, and ParentID holds another row's ID
    /// value in the same table.
    /// </summary>
    public class ServerFeaturesKeys
    {
        public const String TABLE_NAME = "ServerFeature";
        public const string FEATURE_NAME = "Name";
        public const string FEATURE_ID = "ID";
        public const string FEATURE_PARENT_ID = "ParentID";

        public static readonly string[] FIELDS =
        {
            FEATURE_NAME, FEATURE_ID, FEATURE_PARENT_ID
        };

        public static readonly string[] KEYS = new String[] { FEATURE_ID };
    }

    /// <summary>
    /// Names the Printer table. The key column is Port rather than Name.
    /// </summary>
    public class PrinterKeys
    {
        public const string TABLE_NAME = "Printer";
        public const string FIELD_NAME = "Name";
        public const string FIELD_PATH = "Path";
        public const string FIELD_PORT = "Port";
        public const string FIELD_DEFAULT = "SystemDefault";

        public static readonly string[] FIELDS =
        {
            FIELD_NAME, FIELD_PATH, FIELD_PORT, FIELD_DEFAULT
        };

        public static readonly string[] KEYS = new String[] { FIELD_PORT};
    }

    /// <summary>
    /// The table string is Memory. The key is made of two columns, Location and SerialNumber.
    /// </summary>
    public class RAMKeys
    {
        public const string TABLE_NAME = "Memory";
        public const string FIELD_LOCATION = "Location";
        public const string FIELD_PART_NUMBER = "PartNumber";
        public const string FIELD_SERIAL_NUMBER = "SerialNumber";
        public const string FIELD_TYPE = "Type";
        public const string FIELD_MANUFACTURER = "Manufacturer";
        public const string FIELD_SPEED = "Speed";
        public const string FIELD_CAPACITY = "Capacity";

        public static readonly string[] FIELDS = 
        {
            FIELD_LOCATION, FIELD_PART_NUMBER, FIELD_SERIAL_NUMBER, FIELD_TYPE, 
            FIELD_MANUFACTURER, FIELD_SPEED, FIELD_CAPACITY
        };

        public static readonly string[] KEYS = new String[] { FIELD_LOCATION, FIELD_SERIAL_NUMBER };
    }

    /// <summary>
    /// Uses CLIENT_CONFIG_TABLE_NAME, SUS_CLIENT_FIELDS and SUS_CLIENT_KEYS instead of TABLE_NAME,
    /// FIELDS and KEYS. Code that reads the usual member names will not find them here.
    /// </summary>
    public class WSUSClientKeys
    {
        public const string CLIENT_CONFIG_TABLE_NAME = "wsus_client";
        public const string SUS_CLIENT_ID = "guid";
        /// <summary>
        /// The column string is connectiontimestamp. Match it by this exact value.
        /// </summary>
        public const string SUS_CLIENT_SIG = "connectiontimestamp";

        public static readonly string[] SUS_CLIENT_FIELDS =
        {
            SUS_CLIENT_ID, SUS_CLIENT_SIG
        };

        public static readonly string[] SUS_CLIENT_KEYS = new String[] { SUS_CLIENT_ID };
    }

    /// <summary>
    /// Names the vmware_login_info table. Its lists are VMWARE_LOGIN_FIELDS and VMWARE_LOGIN_KEYS
    /// rather than FIELDS and KEYS.
    /// </summary>
    public static class VMwareLoginKeys
    {
        public const String TABLE_NAME = "vmware_login_info";
        //username
        public const string USERNAME = "Username";
        //password
        public const string PASSWORD = "Password";
        //port
        public const string PORTWS = "PortWebServices";
        //https
        public const string HTTPS = "IsHttps";
        //server type
        public const string SERVERTYPE = "ServerType";

        public static readonly string[] VMWARE_LOGIN_FIELDS =
        {
            USERNAME, PASSWORD, PORTWS, HTTPS, SERVERTYPE
        };

        public static readonly string[] VMWARE_LOGIN_KEYS = new String[] { USERNAME, PASSWORD };
    }

    /// <summary>
    /// Names the vmware_datastores table. Its lists use the VMWARE_DATASTORE_ prefix.
    /// </summary>
    public static class VMwareDatastoreKeys
    {
        public const String TABLE_NAME = "vmware_datastores";
        //name
        public const string NAME = "Name";
        //size
        public const string SIZE = "VirtualDiskSize";
        //freespace
        public const string FREESPACE = "FreeSpace";
        //directory supported
        public const string DIRECTORY_HSUPPORTED = "DirectoryHierarchySupported";
        //thin supported
        public const string THINPROV_SUPPORTED = "PerFileThinProvisioningSupported";
        //UUID
        public const string UUID = "UUID";

        public static readonly string[] VMWARE_DATASTORE_FIELDS =
        {
            NAME, SIZE, FREESPACE, DIRECTORY_HSUPPORTED, THINPROV_SUPPORTED, UUID
        };

        /// <summary>
        /// The key is made of two columns, Name then UUID.
        /// </summary>
        public static readonly string[] VMWARE_DATASTORE_KEYS = new String[] { NAME, UUID };
    }

    /// <summary>
    /// Names the vmware_aboutinfo table. Its key list is empty.
    /// </summary>
    public static class VMwareAboutInfoKeys
    {
        public const String TABLE_NAME = "vmware_aboutinfo";
        //full name
        public const string FULLNAME = "FullName";
        //publisher
        public const string PUBLISHER = "Publisher";
        //os type
        public const string OSTYPE = "OSType";
        //version
        public const string VERSION = "Version";
        // license key - used by ESXi
        public const string LICENSE = "LicenseKey";
        /// <summary>
        /// Holds the same HostID string as ComputerSystemKeys.FIELD_VMWARE_HOST_UUID.
        /// </summary>
        public const string HOSTID = "HostID";

        public static readonly string[] VMWARE_ABOUTINFO_FIELDS =
        {
            FULLNAME, PUBLISHER, OSTYPE, VERSION, LICENSE, HOSTID
        };

        public static readonly string[] VMWARE_ABOUTINFO_KEYS = new String[] { };
    }

    /// <summary>
    /// Names the vmware_managed_guests table. InstanceUuid and Uuid are separate columns, and only
    /// Uuid is listed as a key.
    /// </summary>
    public static class VMwareManagedGuestsKeys
    {
        public const String TABLE_NAME = "vmware_managed_guests";
        //InstanceUuid
        public const string INSTANCE_UUID = "InstanceUuid";
        //Uuid
        public const string UUID = "Uuid";
        //IpAddress
        public const string IP = "IpAddress";
        //Name
        public const string NAME = "GuestName";
        //HostName
        public const string HOSTNAME = "HostName";
        //HostUuid
        public const string HOSTUUID = "HostUuid";
        //Operating System
        public const string OS = "OperatingSystem";
        //NumCPU
        public const string NUMCPU = "NumberProcessors";
        //Memory
        public const string MEMORY = "AllocatedMemory";
        //Provisioned Space
        public const string PROVISIONEDSPACE = "ProvisionedSpace";
        //Used Space
        public const string USEDSPACE = "UsedSpace";
        //NumEthernetCards
        public const string NUMNICS = "NumberVirtualNics";
        //NumberVirtualDisks
        public const string NUMDISKS = "NumberVirtualDisks";
        //MacAddresses
        public const string MACS = "MacAddresses";
        //isTemplate
        public const string TEMPLATE = "IsTemplate";
        //Annotation
        public const string ANNOTATION = "Annotation";
        //Tools installed status
        public const string TOOLSINSTALLED = "ToolsInstalledStatus";
        //Tools running status
        public const string TOOLSRUNNING = "ToolsRunningStatus";

        /// <summary>
        /// Starts with IpAddress and GuestName rather than following declaration order. Code that
        /// pairs values with columns by position follows this list.
        /// </summary>
        public static readonly string[] VMWARE_GUESTS_FIELDS =
        {
            IP, NAME,OS, HOSTNAME, PROVISIONEDSPACE, USEDSPACE, INSTANCE_UUID, UUID, HOSTUUID, NUMCPU, 
            MEMORY, NUMNICS, NUMDISKS, MACS, TEMPLATE, ANNOTATION, TOOLSINSTALLED, TOOLSRUNNING
        };

        public static readonly string[] VMWARE_GUESTS_KEYS = new String[] { UUID };
    }

}
