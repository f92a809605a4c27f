/*
 * Holds the fixed names the agent framework uses as keys and expected values. These are
 * configuration section names, parameter names for scan, discovery, log, upgrade and remote
 * execution tasks, schedule type strings, thread-pool names and installer exit codes. Keys is a
 * static class made only of const and public static readonly fields, so it has no instances, no
 * methods and no state that changes. Fields in different groups often carry the same string, such
 * as "Schedule", "TargetURI" and "username", and then address the same entry in any collection
 * they index. Const values are copied into compiled callers, so changing one means rebuilding
 * those callers.
 */
using System;

namespace dradaria.agent.framework.util
{
    public static class Keys
    {
        /// <summary>
        /// FULLUPGRADE_TASKID and MODULEUPGRADE_TASKID are const ints, so unlike the static
        /// readonly ints further down they can be case labels in a switch over a task id. The two
        /// values differ, so one comparison is enough to tell the two upgrade task ids apart.
        /// </summary>
        public const int FULLUPGRADE_TASKID = 0;
        public const int MODULEUPGRADE_TASKID = 203;
        /// <summary>
        /// The install keys below come in two matched groups of name, URL, MD5 and size, one with
        /// the WSP wording and one with the WinNTAgent wording. Code written for one group can be
        /// mirrored for the other by swapping all four keys together.
        /// </summary>
        public const string UPGRADE_VERSION = "Version";
        public const string UPGRADE_WSPINSTALLNAME = "WSPInstallName";
        public const string UPGRADE_WSPINSTALLURL = "WSPInstallURL";
        public const string UPGRADE_WSPINSTALLMD5 = "WSPInstallMD5";
        public const string UPGRADE_WSPINSTALLSIZE = "WSPInstallSize";
        public const string UPGRADE_AGENTINSTALLNAME = "WinNTAgentInstallName";
        public const string UPGRADE_AGENTINSTALLURL = "WinNTAgentInstallURL";
        public const string UPGRADE_AGENTINSTALLMD5 = "WinNTAgentInstallMD5";
        public const string UPGRADE_AGENTINSTALLSIZE = "WinNTAgentInstallSize";
        /// <summary>
        /// The reboot permission is read under the string "Option4Value", not under a name
        /// containing reboot. A lookup must therefore use this field rather than a literal guessed
        /// from the field's name.
        /// </summary>
        public const string UPGRADE_ALLOWREBOOT = "Option4Value";
        public const string UPGRADE_SOURCEDIRECTORY = "SourceDirectory";
        public const string UPGRADE_DESTDIRECTORY = "DestDirectory";
        public const string UPGRADE_FILELIST = "FileList";
        public const string UPGRADE_RESTARTSERVICELIST = "RestartServiceList";
        public const string REGISTRY_KEY_SHARED = "Shared";
        public const string REGISTRY_KEY_UPDATE_CLIENT = "";

        /// <summary>
        /// The two thread-pool names are distinct strings, so any lookup keyed on them resolves to
        /// two different entries. A third pool added here needs a name distinct from both.
        /// </summary>
        public const string THREADPOOL_SCANTASK = "ScanTaskThreadPool";
        public const string THREADPOOL_REMOTETASK = "RemoteTaskThreadPool";

        #region MSIEXEC_EXIT_CODES
        /// <summary>
        /// These ints are named for msiexec process exit codes. Both MSI_EXIT_SUCCESS (0) and
        /// MSI_EXIT_SUCCESS_REBOOT_REQUIRED (3010) carry SUCCESS in their names, so a test written
        /// as exitCode == MSI_EXIT_SUCCESS alone groups 3010 with the failures.
        /// </summary>
        public const int MSI_EXIT_SUCCESS = 0;
        public const int MSI_EXIT_INSTALL_SERVICE_FAILURE = 1601;
        public const int MSI_EXIT_INSTALL_USEREXIT = 1602;
        public const int MSI_EXIT_INSTALL_FAILURE = 1603;
        public const int MSI_EXIT_INSTALL_SUSPEND = 1604;
        public const int MSI_EXIT_UNKNOWN_PRODUCT = 1605;
        public const int MSI_EXIT_UNKNOWN_FEATURE = 1606;
        public const int MSI_EXIT_UNKNOWN_COMPONENT = 1607;
        public const int MSI_EXIT_UNKNOWN_PROPERTY = 1608;
        public const int MSI_EXIT_INVALID_HANDLE_STATE = 1609;
        public const int MSI_EXIT_BAD_CONFIGURATION = 1610;
        public const int MSI_EXIT_INDEX_ABSENT = 1611;
        public const int MSI_EXIT_INSTALL_SOURCE_ABSENT = 1612;
        public const int MSI_EXIT_INSTALL_PACKAGE_VERSION = 1613;
        public const int MSI_EXIT_PRODUCT_UNINSTALLED    = 1614;
        public const int MSI_EXIT_BAD_QUERY_SYNTAX       = 1615;
        public const int MSI_EXIT_INVALID_FIELD          = 1616;
        public const int MSI_EXIT_INSTALL_ALREADY_RUNNING     = 1618;
        public const int MSI_EXIT_INSTALL_PACKAGE_OPEN_FAILED = 1619;
        public const int MSI_EXIT_INSTALL_PACKAGE_INVALID     = 1620;
        public const int MSI_EXIT_INSTALL_UI_FAILURE          = 1621;
        public const int MSI_EXIT_INSTALL_LOG_FAILURE         = 1622;
        public const int MSI_EXIT_INSTALL_LANGUAGE_UNSUPPORTED= 1623;
        public const int MSI_EXIT_INSTALL_PACKAGE_REJECTED    = 1625;
        public const int MSI_EXIT_FUNCTION_NOT_CALLED        = 1626;
        public const int MSI_EXIT_FUNCTION_FAILED            = 1627;
        public const int MSI_EXIT_INVALID_TABLE              = 1628;
        public const int MSI_EXIT_DATATYPE_MISMATCH          = 1629;
        public const int MSI_EXIT_UNSUPPORTED_TYPE           = 1630;
        public const int MSI_EXIT_CREATE_FAILED              = 1631;


        public const int MSI_EXIT_INSTALL_TEMP_UNWRITABLE       = 1632;
        public const int MSI_EXIT_INSTALL_PLATFORM_UNSUPPORTED  = 1633;
        public const int MSI_EXIT_INSTALL_NOTUSED               = 1634;
        /// <summary>
        /// MSI_EXIT_INSTALL_TRANSFORM_FAILURE (1624) sits among the 1632 to 1639 values rather than
        /// in numeric order. To check whether a code already has a name here, search by value
        /// rather than by position.
        /// </summary>
        public const int MSI_EXIT_INSTALL_TRANSFORM_FAILURE     = 1624;
        public const int MSI_EXIT_PATCH_PACKAGE_OPEN_FAILED     = 1635;
        public const int MSI_EXIT_PATCH_PACKAGE_INVALID         = 1636;
        public const int MSI_EXIT_PATCH_PACKAGE_UNSUPPORTED     = 1637;
        public const int MSI_EXIT_PRODUCT_VERSION               = 1638;
        public const int MSI_EXIT_INVALID_COMMAND_LINE          = 1639;

        public const int MSI_EXIT_SUCCESS_REBOOT_REQUIRED    = 3010;
        /// <summary>
        /// MSI_EXIT_SERVICE_MARKED_FOR_DELETE is 1072, outside the 16xx block. A range test such as
        /// code &gt;= 1601 &amp;&amp; code &lt;= 1639 does not cover it, and neither does it cover
        /// 3010.
        /// </summary>
        public const int MSI_EXIT_SERVICE_MARKED_FOR_DELETE = 1072;
        #endregion

        /// <summary>
        /// The three SH_AutomationPolicy_ strings use camelCase or all lowercase. Equality with ==
        /// and default dictionary comparers is case-sensitive, so the exact casing shown is the
        /// only one that matches.
        /// </summary>
        public const string SH_AutomationPolicy_Type = "automationPolicy";
        public const string SH_AutomationPolicy_UUID = "automationPolicyUUID";
        public const string SH_AutomationPolicy_ParamsXML = "automationmanagertaskparameters";

        #region CON_KEY
        /// <summary>
        /// The section names are static readonly rather than const. They are read at run time, so a
        /// changed value reaches callers without rebuilding them, but they cannot be used as switch
        /// case labels or attribute arguments.
        /// </summary>
        public static readonly string ServerSectionName = "serverconfig";
        public static readonly string ApplianceSectionName = "applianceconfig";
        public static readonly string DataPersistenceSectionName = "datapersistence";
        public static readonly string AssetDiscoverySectionName = "assetdiscovery";
        public static readonly string InterfaceDiscoverySectionName = "interfacediscovery";
        public static readonly string NSysLogServerSectionName = "syslogserver";
        public static readonly string CredentialSectionName = "credential";
        public static readonly string ActionModuleSectionName = "actoionmodule";
        public static readonly string RunTimeSectionName = "runtimeflag";
        /// <summary>
        /// The directory names mix cases: "cache", "bin", "log" and "config" against "Temp" and
        /// "Repository". They are bare names with no separators, so a full path comes from
        /// combining them with a base directory, and on a case-sensitive file system only the
        /// casing shown matches.
        /// </summary>
        public static readonly string AgentCacheDirectory = "cache";
        public static readonly string AgentBinDirectory = "bin";
        public static readonly string AgentTempDirectory = "Temp";
        public static readonly string AgentRepositoryDirectory = "Repository";
        public static readonly string AgentLogDirectory = "log";
        public static readonly string AgentConfigDirectory = "config";
        /// <summary>
        /// TARGET_URI ("TargetURI") is also the value of ASIGRA_URI and VMware_URI, so all three
        /// fields read the same parameter entry.
        /// </summary>
        public static readonly string TARGET_URI = "TargetURI";
        public static readonly string FIRST_TIME = "FirstTime";
        public static readonly string SERVICE_ID = "ServiceID";
        public static readonly string TASK_ID = "TaskID";
        // Generic TCP Service Scan Columns and Session Values 
        public static readonly string TIMEOUT_VAL = "timeout_value";
        public static readonly string PORT = "port";
        public static readonly string VALIDATING_STRING = "validating_string";
        public static readonly string SERVICE_TYPE = "servicetype";
        public static readonly string GenericTCP_Prefix = "GenericTCPPrefix";
        public static readonly string Service_Prefix = "ServicePrefix";
        // Generic HTTP Service Scan Column
        public static readonly string HTTP_URL = "http_url";
        /// <summary>
        /// HTTP_USERNAME and HTTP_PASSWORD are only the names of credential fields. Nothing in this
        /// class holds the values themselves.
        /// </summary>
        public static readonly string HTTP_USERNAME = "http_username";
        public static readonly string HTTP_PASSWORD = "http_password";
        /// <summary>
        /// INTERAMT_NORMALRES further down also holds "normal_responsecode", so it reads the same
        /// entry as NORMAL_RESPONSECODE, while WARNING_RESPONSECODE is a separate key.
        /// </summary>
        public static readonly string HTTP_AUTHTYPE = "http_authentication_type";
        public static readonly string NORMAL_RESPONSECODE = "normal_responsecode";
        public static readonly string WARNING_RESPONSECODE = "warning_responsecode";
        // Generic ICMP Service Scan Column
        public static readonly string SEND_CMD_STRING = "send_cmd_string";
        public static readonly string TARGET_FQDN = "target_fqdn";
        //Generic DNS Service Scan Column
        public static readonly string CONTENT_REGEX = "content_regex";
        /// <summary>
        /// SCAN_INTERVAL ("scan_interval") is also the value of VMware_CACHETIMEOUT. INTERVAL
        /// ("interval") and PACKET_INTERVAL ("packet_interval") are different keys, so the interval
        /// names are not interchangeable.
        /// </summary>
        public static readonly string SCAN_INTERVAL = "scan_interval";
        //Generic TCP Service Scan Column
        public static readonly string CLASS_NAME = "class_name";
        //Generic TCP Service Scan Column
        public static readonly string DLL_NAME = "dll_name";
        /// <summary>
        /// SCHEDULE holds "Schedule", the same string as REMOTE_SCHEDULE. SCHEDULER_TYPE names a
        /// key, and the five SCHEDULER_ fields after it are values to compare against what is
        /// stored under that key, not keys themselves.
        /// </summary>
        public static readonly string SCHEDULE = "Schedule";
        public static readonly string SCHEDULER_TYPE = "ScheduleType";
        public static readonly string SCHEDULER_RUN_ONCE = "OnceNow";
        public static readonly string SCHEDULER_RUN_ONCE_LATER = "OnceLater";
        /// <summary>
        /// The interval and cron values contain spaces and mixed case, so an == comparison must
        /// match the text exactly. For example, "Interval based scheduler" does not equal
        /// SCHEDULER_INTERVAL_BASED.
        /// </summary>
        public static readonly string SCHEDULER_INTERVAL_BASED ="Interval Based Scheduler";
        public static readonly string SCHEDULER_CRON_BASED = "Cron-like Scheduler";
        /// <summary>
        /// SCHEDULER_RECURRING, ASSET_RECUURING and ASSET_DISCO_RECURRING all hold "Recurring".
        /// </summary>
        public static readonly string SCHEDULER_RECURRING = "Recurring";
       
        public static readonly string INTERVAL = "interval";
        //Generic ICMP Service Scan Column
        public static readonly string PACKET_INTERVAL = "packet_interval";
        public static readonly string PACKET_NUMBER = "packet_number";
        public static readonly string PACKET_SIZE = "packet_size";
        public static readonly string DEFAULT_TTL = "default_ttl";

        //LOG Task Keys
        public static readonly string GENERIC_LOG_PREFIX = "GenericLogPrefix";
        /// <summary>
        /// The six pattern keys REG1 through REG6 are separate fields whose strings are "Reg"
        /// followed by a digit. Building "Reg" + n for n from 1 to 6 therefore produces exactly the
        /// same six keys.
        /// </summary>
        public static readonly string FILE_SPEC = "FileSpec";
        public static readonly string LAST_LINE_PROCESSED = "LastLineProcessed";
        public static readonly string LOG_SIGNATURE = "LogSignature";
        public static readonly string REG1 = "Reg1";
        public static readonly string REG2 = "Reg2";
        public static readonly string REG3 = "Reg3";
        public static readonly string REG4 = "Reg4";
        public static readonly string REG5 = "Reg5";
        public static readonly string REG6 = "Reg6";
        public static readonly string GENERIC_LOG_CHECK_SIGNATURE_ONLY = "CheckSignatureOnly";

        //Windows Update Keys
        public static readonly string SUS_SERVER = "SUS_server";
        /// <summary>
        /// "SUS_server" and "Time_offset" mix case with underscores and must be matched exactly.
        /// PREFIX ("Prefix") differs only in case from VERITAS_PREFIX ("prefix"), so an ordinal
        /// comparison keeps them apart.
        /// </summary>
        public static readonly string TIME_OFFSET = "Time_offset";
        public static readonly string PREFIX = "Prefix";
        //Own Script Task Keys
        public static readonly string PARAMETERS = "Parameters";
        public static readonly string EXECPATHLOC = "ExecPathLoc";
        //SNMP Scan Task Keys
        public static readonly string SNMP_SCAN_DETAIL_MGR = "snmp_scandetail";
        /// <summary>
        /// The two manager keys are lowercase with underscores while the settings keys are
        /// PascalCase. SNMP_COMMUNITY's value is the plain "Community", with no SNMP wording.
        /// </summary>
        public static readonly string SNMP_GROUP_MGR = "snmp_var";
        public static readonly string SNMP_TIMEOUT = "SNMPTimeOut";
        public static readonly string SNMP_VERSION = "SNMPVersion";
        public static readonly string SNMP_RETRY = "SNMPRetry";
        public static readonly string SNMP_COMMUNITY = "Community";
        public static readonly string SNMP_PORT = "SNMPPort";

        //Common to Asset and Interface
        public static readonly string DEVICE_UNDER_DOWNTIME = "DeviceUnderDowntime";
        // Asset Discovery Keys
        public static readonly string Customer_ID = "CustomerID";
        /// <summary>
        /// Some asset keys overlap with the ASSET_DISCO_ keys: ASSET_JOB_NAME and
        /// ASSET_DISCO_JOBNAME are both "JobName", and both IP range fields are "IPRange". However,
        /// ASSET_IP_NETMASK is "IPNetmask" while ASSET_DISCO_NETMASK is "Netmask", so the netmask
        /// fields are not interchangeable.
        /// </summary>
        public static readonly string ASSET_IP_NETMASK = "IPNetmask";
        public static readonly string ASSET_IP_RANGE = "IPRange";
        public static readonly string ASSET_JOB_ID = "JobID";
        public static readonly string ASSET_JOB_NAME = "JobName";
        public static readonly string ASSET_JOB_STATUS = "JobStatus";
        /// <summary>
        /// ASSET_JOB_TYPE is "JOB_TYPE", in upper case with an underscore unlike its neighbours. It
        /// differs from "JOB_TYPES" in the later discovery keys by one letter.
        /// </summary>
        public static readonly string ASSET_JOB_TYPE = "JOB_TYPE";
        public static readonly string ASSET_LAST_SCAN = "LastScanDate";
        public static readonly string ASSET_NOTIFY_FAILURE = "NotifyOnFailure";
        public static readonly string ASSET_NOTIFY_ON_SUCESS = "NotifyOnSuccess";
        public static readonly string ASSET_PROBE_ID = "ProbeId";
        public static readonly string ASSET_RECUURING = "Recurring";
        public static readonly string ASSET_SCAN_TIME = "ScanTime";
        public static readonly string ASSET_UNPID = "UNPID";
        /// <summary>
        /// ASSET_DISCO_JOBID is "AssetJobID", distinct from both ASSET_JOB_ID ("JobID") and
        /// INTERFACE_JOB_ID ("InterfaceJobID").
        /// </summary>
        public static readonly string ASSET_DISCO_JOBID = "AssetJobID";
        public static readonly string ASSET_DISCO_JOBNAME = "JobName";
        public static readonly string ASSET_DISCO_IPRANGE = "IPRange";
        public static readonly string ASSET_DISCO_NETMASK = "Netmask";
        public static readonly string ASSET_DISCO_RECURRING = "Recurring";
        public static readonly string ASSET_DISCO_SCANTIME = "ScanTime";
        public static readonly string ASSET_DISCO_PORTS = "Ports";
        public static readonly string ASSET_DISCO_MIBOID = "MIBOIDs";
        public static readonly string ASSET_DISCO_PROPERTY = "Properties";
        /// <summary>
        /// These two flags hold "XAEnabled" and "DBEnabled", whose wording does not match the field
        /// names. Search the code by field name rather than by string text.
        /// </summary>
        public static readonly string ASSET_DISCO_ASIGRA = "XAEnabled";
        public static readonly string ASSET_DISCO_BACKUP_EXEC = "DBEnabled";
        public static readonly string ASSET_DISCO_DUMP_TO_FILE = "DumpResultToFile";

        // Appliance code
        public static readonly string APPLIANCE_ID = "ApplianceID";
        // End Appliance Code

        // Interface Discovery Keys
        public static readonly string INTERFACE_JOB_ID = "InterfaceJobID";
        /// <summary>
        /// INTERFACE_DEVICE_URI holds "DeviceURI", the same string as DeviceUri in the remote
        /// execution group. DeviceUriList is "DeviceURIs", with a trailing s.
        /// </summary>
        public static readonly string INTERFACE_DEVICE_ID = "DeviceID";
        public static readonly string INTERFACE_DEVICE_URI = "DeviceURI";
        public static readonly string INTERFACE_JOB_STATE = "JobState";
        public static readonly string KEY_APPLICATIONCOMPLIANCESCANINTERVAL = "ApplicationComplianceScanInterval";
        public static readonly string INTERFACE_JOB_EXPIRY = "JobExpiry";
        /// <summary>
        /// INTERFACE_UNPID spells out "UserNotificationPreferenceID" while ASSET_UNPID is the short
        /// "UNPID", so asset and interface data keep this setting under different keys.
        /// </summary>
        public static readonly string INTERFACE_UNPID = "UserNotificationPreferenceID";

        /// <summary>
        /// DISCO_APPS_UPDATE_SUFFIX starts with an underscore so it can be appended to another key.
        /// For example, "JobName" + DISCO_APPS_UPDATE_SUFFIX gives "JobName_AppsUpdate".
        /// </summary>
        public static readonly string DISCO_APPS_UPDATE_SUFFIX = "_AppsUpdate";

        // Remote Execution Keys:
        public static readonly string ActionID = "ActionID";
        public static readonly string ActionName = "ActionName";

        public static readonly string ActionType = "ActionType";
        public static readonly string RemoteExecutionTaskID = "RemoteExecutionTaskID";
        public static readonly string UniqueID = "UniqueID";
        public static readonly string RemoteExecutionItemName = "RemoteExecutionItemName";
        public static readonly string RemoteExecutionItemID = "RemoteExecutionItemID";
        public static readonly string Files = "Files";
        public static readonly string DeviceUriList = "DeviceURIs";
        public static readonly string DeviceUri = "DeviceURI";
        public static readonly string TargetIPs = "TargetIPs";

        public static readonly string REMOTE_SCHEDULE = "Schedule";
        public static readonly string TargetConfigs = "TargetConfigs";
        public static readonly string TargetPath = "TargetPath";
        public static readonly string NetworkShareURL = "NetworkShareURL";
        /// <summary>
        /// The network share and task account fields start with a lowercase letter, unlike the rest
        /// of the class. They name credential entries only and store no credential values.
        /// </summary>
        public static readonly string networkShareUserName = "NetworkShareAccountUserName";
        public static readonly string networkSharePassword = "NetworkShareAccountPassword";
        public static readonly string networkShareFile = "networkShareFile";
        public static readonly string networkShareParamsFile = "networkShareParamsFile";
        public static readonly string taskUserName = "AgentProbeAccountUserName";
        public static readonly string taskPassword = "AgentProbeAccountPassword";
        public static readonly string packageType = "packageType";

        /// <summary>
        /// SUCCESSFUL_EXECUTION and EXECUTION_FAILED are static readonly, so unlike the MSI_EXIT_
        /// consts they cannot be case labels. Their values, 0 and 1, put success at zero as
        /// MSI_EXIT_SUCCESS does.
        /// </summary>
        public static readonly int SUCCESSFUL_EXECUTION = 0;
        public static readonly int EXECUTION_FAILED = 1;
        #endregion

        #region ODBC_TASK_GENERIC

        public static readonly string ODBC_DatabaseDriver = "Database.Driver";
        public static readonly string ODBC_DatabasePort = "Database.Port";
        // add instance keyword for odbc connection string
        public static readonly string ODBC_DatabaseInstance = "INSTANCE";
        public static readonly string ODBC_DatabaseName = "Database.Name";
        public static readonly string ODBC_DatabaseUsername = "Database.Username";
        public static readonly string ODBC_DatabasePassword = "Database.Password";
        public static readonly string ODBC_DatabaseQuery = "Database.Query";
        /// <summary>
        /// ODBC_Column, ODBC_ColumnName and ODBC_ColumnRegex are fragments whose dots line up when
        /// joined around an index. For example, "Column." + "2" + ".Name" gives "Column.2.Name",
        /// and "Column." + "2" + ".Regex" gives "Column.2.Regex".
        /// </summary>
        public static readonly string ODBC_Column = "Column.";
        public static readonly string ODBC_ColumnName = ".Name";
        public static readonly string ODBC_ColumnRegex = ".Regex";
        public static readonly string ODBC_TimeOut = "timeout_value";

        #endregion
        // ODBC TASK Keys
        #region VERITAS_ODBC_TASK_KEYS

        #region VERITAS_ODBC_VARIABLE_CONNECTIONINFO

        public static readonly string VERITAS_ODBC_TargetURI = "TARGET_URI";
        // add instance keyword for odbc connection string
        public static readonly string VERITAS_ODBC_DatabaseInstance = "INSTANCE";
        /// <summary>
        /// These connection strings match the EXEC_DISCO_ values further down one for one
        /// (TARGET_URI, INSTANCE, DRIVERNAME, DBNAME, DBPORT, DBACCOUNT, DBPASSWD), so either set
        /// of fields reads the same entries. They differ from the dotted ODBC_ keys above except
        /// for "INSTANCE".
        /// </summary>
        public static readonly string VERITAS_ODBC_DatabaseDriver = "DRIVERNAME";
        public static readonly string VERITAS_ODBC_DatabaseName = "DBNAME";
        public static readonly string VERITAS_ODBC_DatabasePort = "DBPORT";
        public static readonly string VERITAS_ODBC_DatabaseUsername = "DBACCOUNT";
        public static readonly string VERITAS_ODBC_DatabasePassword = "DBPASSWD";

        #endregion

        #region VERITAS_ODBC_TASK_VARIABLE

        public static readonly string VERITAS_ODBC_JOB_GUID = "JOB_GUID";
        public static readonly string VERITAS_ODBC_FAILED_LIST = "FAILEDJOBSTATUSLIST";
        public static readonly string VERITAS_ODBC_WARN_LIST = "WARNINGJOBSTATUSLIST";
      
        public static readonly string VERITAS_ODBC_LAST_SCANNED = "LAST_SCANTIME";
        /// <summary>
        /// VERITAS_ODBC_Start_SCANNED is the lowercase "start_time" while VERITAS_ODBC_LAST_SCANNED
        /// is "LAST_SCANTIME". The two scan times are separate keys with different casing styles.
        /// </summary>
        public static readonly string VERITAS_ODBC_Start_SCANNED = "start_time";
        /// <summary>
        /// "JOBTIMEOUTHOURS" and ASIGRA_JOB_TIMEOUT's "job_timeout_hours" are separate keys, so a
        /// timeout set under one is not seen through the other.
        /// </summary>
        public static readonly string VERITAS_ODBC_JobTimeOutHours = "JOBTIMEOUTHOURS";

        #endregion

        #region VERITAS_ODBC_DISCO_VARIABLE
        /// <summary>
        /// VERITAS_DISCO_JOB_TYPES and EXEC_DISCO_JOB_TYPES both hold "JOB_TYPES".
        /// </summary>
        public static readonly string VERITAS_DISCO_JOB_TYPES = "JOB_TYPES";
        #endregion

        #endregion

        #region OWN_SCRIPT_TASK

            /// <summary>
            /// VERITAS_SEARCH_STRING and VERITAS_ both hold "searchstring", so they read the same
            /// entry.
            /// </summary>
            public static readonly string VERITAS_SEARCH_STRING = "searchstring";
            public static readonly string VERITAS_SUFFIX = "suffix";
            public static readonly string VERITAS_DIRECTORY = "directory";
            public static readonly string VERITAS_OFFSET = "offset";
            public static readonly string VERITAS_ = "searchstring";
            public static readonly string VERITAS_PREFIX = "prefix";
            public static readonly string VERITAS_JobStatusListFailed = "JobStatusListFailed";

            
            /// <summary>
            /// The four _spec keys are lowercase with underscores, while the two job status list
            /// keys are PascalCase, so each must be matched with the casing shown.
            /// </summary>
            public static readonly string VERITAS_STATUS_SPEC = "status_spec";
            public static readonly string VERITAS_STARTTIME_SPEC = "starttime_spec";
            public static readonly string VERITAS_ENDTIME_SPEC= "endtime_spec";
            public static readonly string VERITAS_DATA_AMOUNT_SPEC ="dataamount_spec";
            public static readonly string VERITAS_JobStatusListWarning = "JobStatusListWarning";

        #endregion

        #region SYSLOG_TASK_KEYS
            public static readonly string PROCESS_NAME = "ProcessName";
            /// <summary>
            /// SYSLOG_PREFIX ("SysLogPrefix") follows the same Prefix naming as GENERIC_LOG_PREFIX
            /// and GenericTCP_Prefix, but it is a separate key and does not share their entries.
            /// </summary>
            public static readonly string SYSLOG_PREFIX = "SysLogPrefix";
        #endregion
        //Date time format key 
        public static readonly string DATE_AT = "at";
        #region AMT_KEYS
        public static readonly string INTELAMT_USER = "IntelAMTUser";
        public static readonly string INTERAMT_PASSWORD = "IntelAMTPass";
        public static readonly string INTERAMT_NORMALRES = "normal_responsecode";
        public static readonly string LOCAL_ASSET_SCAN_TYPE = "LocalAssetDiscoveryType";
        public static readonly string WIRELESS_MGMT_STATE = "AMTWirelessMgmtState";
        public static readonly string WIRELESS_MGMT_PROFILENAME = "AMTWirelessProfileName";
        /// <summary>
        /// KEY_FILETRANSFER_TIMEOUT holds "RemoteExecutionTimeout", so its string does not match
        /// its field name. Look it up by the field.
        /// </summary>
        public static readonly string KEY_FILETRANSFER_TIMEOUT = "RemoteExecutionTimeout";
        public static readonly string AMT_SCRIPT_FILENAME = "IntelAmtScriptFilename";
        public static readonly string AMT_SCRIPT_ARGS = "IntelAmtScriptArguments";
        //remote execution util name
        public static readonly string REMOTE_EXECUTION_UTIL = "RemoteExecutionName";
        /// <summary>
        /// AMT_WD_GUID is the upper-case "WD_GUID" and AMT_LAST_RECORD is the lowercase
        /// "last_record". Each must be matched with that exact casing.
        /// </summary>
        public static readonly string AMT_WD_GUID = "WD_GUID";
        public static readonly string AMT_LAST_RECORD = "last_record";
        #endregion
        // Asigra Task Keys
        #region ASIGRA_TASK_KEYS
        public static readonly string ASIGRA_DISCO_URI = "XATARGET_URI";
        /// <summary>
        /// The discovery keys here carry XA in their strings, so they never collide with the task
        /// keys below. Those task keys use the plain "port", "username" and "password", which they
        /// share with PORT, VMware_USERNAME, D2D_USERNAME and the matching password fields.
        /// </summary>
        public static readonly string ASIGRA_DISCO_PORT = "XAPORT";
        public static readonly string ASIGRA_DISCO_USERNAME = "XAUSERNAME";
        public static readonly string ASIGRA_DISCO_PASSWORD = "XAPASSWORD";
        public static readonly string ASIGRA_URI = "TargetURI";
        public static readonly string ASIGRA_PORT = "port";
        public static readonly string ASIGRA_USERNAME = "username";
        public static readonly string ASIGRA_PASSWORD = "password";
        public static readonly string ASIGRA_SET_ID = "backup_set_ID";
        public static readonly string ASIGRA_JOB_TIMEOUT = "job_timeout_hours";

        #endregion

        #region BACKUP_EXEC_KEYS

        public static readonly string EXEC_DISCO_URI = "TARGET_URI";
        public static readonly string EXEC_DISCO_INSTANCE = "INSTANCE";
        public static readonly string EXEC_DISCO_DRIVER = "DRIVERNAME";
        public static readonly string EXEC_DISCO_DB = "DBNAME";
        public static readonly string EXEC_DISCO_PORT = "DBPORT";
        public static readonly string EXEC_DISCO_ACCOUNT = "DBACCOUNT";
        public static readonly string EXEC_DISCO_PASSWORD = "DBPASSWD";
        public static readonly string EXEC_DISCO_JOB_TYPES = "JOB_TYPES";
        #endregion

        #region Quarantine File Existence Test
        /// <summary>
        /// AV1_QUARANTINE_ITEM_TYPE is the key, and the next two fields are the only two values
        /// defined for it here. Comparisons must use exactly "EndpointSecurity" or "ExchangeEmail".
        /// </summary>
        public static readonly string AV1_QUARANTINE_ITEM_TYPE = "QuarantineItemType";
        public static readonly string AV1_QUARANTINE_ITEM_TYPE_ES = "EndpointSecurity";
        public static readonly string AV1_QUARANTINE_ITEM_TYPE_EX = "ExchangeEmail";
        #endregion

        #region AGENT_DEBUG_HELPER
         /// <summary>
         /// "RemoteExecution" is also the start of RemoteExecutionTaskID, RemoteExecutionItemName
         /// and similar keys, so a StartsWith test against this value matches those as well.
         /// </summary>
         public static readonly string Q_REMOTEEXECUTION_TASK = "RemoteExecution";
        #endregion

        #region VERSION_WARE_ESX
        /// <summary>
        /// Several keys in this region share strings: both drive ID fields are "drive_ID",
        /// VMware_HOST_ID and VMware_LICENSING_ID are both "host_ID", and VMware_CACHETIMEOUT is
        /// "scan_interval". Each such pair reads one entry and cannot hold two values in the same
        /// collection.
        /// </summary>
        public static readonly string VMware_CREDENTIALS = "VMware_credentials";
        public static readonly string VMware_ENABLED = "VMEnabled";
        /// <summary>
        /// The custom port settings come in CIM and web-service pairs of scan list, default list
        /// and default flag, giving six fields for two port kinds.
        /// </summary>
        public static readonly string VMware_CIM_CUSTOM_DISCO_PORTS = "CimPortCustomScanList";
        public static readonly string VMware_WEB_CUSTOM_DISCO_PORTS = "WebServiceCustomScanList";
        public static readonly string VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS = "CimPortCustomDefaultList";
        public static readonly string VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS = "WebServiceCustomDefaultList";
        public static readonly string VMware_CIM_CUSTOM_DEFAULT_PORTS_FLAG = "CimPortScanDefault";
        public static readonly string VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG = "WebServiceScanDefault";
        public static readonly string VMware_USERNAME = "username";
        public static readonly string VMware_PASSWORD = "password";
        public static readonly string VMware_URI = "TargetURI";
        /// <summary>
        /// "cim_port" and "web_port" are separate from PORT ("port"), so a lookup through PORT
        /// returns neither.
        /// </summary>
        public static readonly string VMware_CIM_PORT = "cim_port";
        public static readonly string VMware_WEBPORT = "web_port";
        public static readonly string VMware_CACHETIMEOUT = "scan_interval";
        public static readonly string VMware_FAN_ID = "fan_ID";
        public static readonly string VMware_FAN_NAME = "fan_name";
        public static readonly string VMware_TEMPERATURESENSOR_ID = "sensor_ID";
        public static readonly string VMware_POWERSUPPLY_ID = "PS_ID";
        public static readonly string VMware_POWERSUPPLY_NAME = "PS_name";
        public static readonly string VMware_LOGICALDRIVE_ID = "drive_ID";
        public static readonly string VMware_PHYSICALDRIVE_ID = "drive_ID";
        public static readonly string VMware_PHYSICALDRIVE_NAME = "drive_name";
        public static readonly string VMware_RAID_ID = "controller_ID";
        public static readonly string VMware_RAID_NAME = "controller_name";
        public static readonly string VMware_NIC_ID = "NIC_ID";
        public static readonly string VMware_CPU_ID = "CPU_ID";
        public static readonly string VMware_HOST_ID = "host_ID";
        public static readonly string VMware_MEMORY_ID = "memory_ID";
        public static readonly string VMware_DATASTORE_ID = "datastore_ID";
        public static readonly string VMware_MAINTENANCEMODE_ID = "maintenanceMode_ID";
        public static readonly string VMware_LICENSING_ID = "host_ID";
        public static readonly string VMware_HOST_UUID = "host_UUID";
        public static readonly string VMware_GUEST_ID = "GUEST_ID";
        #endregion

        #region NETBACKUP_D2D
        /// <summary>
        /// D2D_USERNAME and D2D_PASSWORD repeat "username" and "password", the same strings as the
        /// ASIGRA_ and VMware_ credential fields. A single collection of parameters therefore
        /// cannot keep separate values for these tasks.
        /// </summary>
        public static readonly string D2D_USERNAME = "username";
        public static readonly string D2D_PASSWORD = "password";
        #endregion

    }

}
