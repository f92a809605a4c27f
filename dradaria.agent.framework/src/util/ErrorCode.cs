using System;
using System.Collections.Generic;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Each message is looked up through NLocalMsg once, when the class is first used, and kept for
    /// the life of the process. A later change of language does not reach these fields.
    /// </summary>
    public static class ErrorCode
    {
        /// <summary>
        /// What the native remote execution calls return on success.
        /// </summary>
        public const int EC_SUCCESS = 0;

        /// <summary>
        /// Messages with the "101 " prefix report an invalid or missing check parameter. The DNS
        /// and omconnector messages carry no prefix.
        /// </summary>
        public static readonly String INVALID_PARAM = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_VERIT_012", 2);
        /// <summary>
        /// This is the only literal code here. It ends in ": " so that detail text can follow it.
        /// </summary>
        public static readonly String SYSTEM_ERROR = "200: ";

        #region DNS Check
        //sc01 (testsite1) : 500 : Other Error - timeout
        public static readonly String RESPONSE_VALIDATE_STRING = NLocalMsg.Get_Exception_String("AG_ERR_500SE_001", 2);

        //sc01 (testsite1) : 500 : Invalid format coded in packet
        public static readonly String DNS_FORMAT_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_500SE_002", 2);

        //sc01 (testsite1) : 500 : Meaningful only for responses from an authoritative name server - the domain name refrenced in the q not exist
        public static readonly String DNS_NAME_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_500SE_003", 2);

        //sc01 (testsite1) : 500 : Name server does not support the kind of query
        public static readonly String DNS_NOT_IMPLEMENTED_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_500SE_004", 2);

        //sc01 (testsite1) : 500 : Name server refuse to perform process for policy reasons
        public static readonly String DNS_REFUSED_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_500SE_005", 2);

        //sc01 (testsite1) : 500 : Name server was unable to process this query due to a problem with the name server(like the name server seems not started)
        public static readonly String DNS_SERVER_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_500SE_006", 2);

        //sc01 (testsite1) : 500 : Other Error - Uh oh...unexpected...
        public static readonly String DNS_OTHER_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_500SE_007", 2);

        #endregion

        #region ODBC SQL Server Query
        //ODBC Server "Timeout" is missinng or invalid, aborting...
        public static readonly String ODBC_Timeout = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_INV_017", 2);

        //ODBC Server "Targetspecs" is missing or invalid, aborting...
        public static readonly String TargetURI = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_INV_019", 2);

        //ODBC Server "DRIVER" is missing or invalid, aborting...
        public static readonly String ODBC_Driver = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_002", 2);

        //ODBC Server "Driver Port" is missing or invalid, aborting...
        public static readonly String ODBC_Port = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_003", 2);

        //ODBC Server "Database Name" is missing or invalid, aborting...
        public static readonly String ODBC_DBName = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_004", 2);

        //ODBC Server "Username" is missing or invalid, aborting...
        public static readonly String ODBC_DBUsername = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_005", 2);

        //ODBC Server "Query" is missing or invalid, aborting...
        public static readonly String ODBC_Query = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_006", 2);

        //ODBC Server "Column Name" is missing or invalid, aborting...
        public static readonly String ODBC_ColNanme = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_007", 2);

        //ODBC Server "Regular Expression" is missing or invalid, aborting...
        public static readonly String ODBC_Regex = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_008", 2);

        //ODBC Server "Database Instance" is missing or invalid, aborting... 
        public static readonly String ODBC_DBInstance = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_009", 2);
        #endregion

        #region Veritas
        #region Veritas RetriveFileSegment
        //Veritas Backup Exec "WarnList" is missing or invalid, aborting...
        public static readonly String VERITAS_WarnList = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_010", 2);

        //Veritas Backup Exec "FailList" is missing or invalid, aborting...
        public static readonly String VERITAS_FailList = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_011", 2);

        //Veritas Backup Exec "Job GUID" is missing or invalid, aborting...
        public static readonly String VERITAS_JOB_GUID = "101 " + NLocalMsg.Get_Exception_String("AG_ERR_ODBC_012", 2);
        #endregion 

        #region Veritas omconnector
        //Veritas Backup Exec - input directory is missing or invalid, " + "unread directory or logs in directory
        public static readonly String VERITAS_INVALID_DIR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_009", 2);
        //Veritas Backup Exec - input log suffix is missing or invalid."
        public static readonly String VERITAS_INVALID_SUFFIX = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_010", 2);
        //Veritas Backup Exec - input log prefix is missing or invalid, because of LogFileFilter is Job.
        public static readonly String VERITAS_INVALID_PREFIX = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_011", 2);
        //"Veritas Backup Exec - input search-string is missing or invalid, because of SearchMode is TEXT.";
        public static readonly String VERITAS_INVALID_SEARCHSTRING = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_012", 2);
        //Veritas Backup Exec - input offset is missing or invalid.
        public static readonly String VERITAS_INVALID_OFFSET = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_013", 2);
        //"Veritas Backup Exec - input Job Status List (failed) is missing or invalid, because of SearchMode is JOBSTATUS, and OpMode is AnyFailed or NumFailed"
        public static readonly String VERITAS_INVALID_JOBSTATUSLISTFAILED = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_014", 2);
        //"Veritas Backup Exec - input Job Status List (warning) is missing or invalid, because of SearchMode is JOBSTATUS, and OpMode is AnyWarning or NumWarning"
        public static readonly String VERITAS_INVALID_JOBSTATUSLISTWARNING = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_015", 2);
        //"Veritas Backup Exec - input StatusSpecifier is missing or invalid.
        public static readonly String VERITAS_INVALID_STATUSSPEC = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_016", 2);
        //Veritas Backup Exec - input StartTime is missing or invalid.
        public static readonly String VERITAS_INVALID_STATTTIMESPEC = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_017", 2);
        //Veritas Backup Exec - input EndTime is missing or invalid.
        public static readonly String VERITAS_INVALID_ENDTIMESPEC = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_018", 2);
        //Veritas Backup Exec - input DataAmount is missing or invalid.
        public static readonly String VERITAS_INVALID_DATAAMOUNTSPEC = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_019", 2);
        //Veritas Backup Exec - the directory does not exist or cannot access. " + "
        public static readonly String VERITAS_DIRECTORY_NOT_FOUND = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_020", 2);
        //Veritas Backup Exec - the logfile does not exist or cannot access. ";
        public static readonly String VERITAS_FILE_NOT_FOUND = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_021", 2);
        //Veritas Backup Exec - the logfile processed line error.
        public static readonly String VERITAS_PROCESSED_LINE_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_022", 2);
        //Veritas Backup Exec - the job end-time is invalid . "
        public static readonly String VERITAS_JOB_END_TIME_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_023", 2);
        //Veritas Backup Exec - the job start-time is invalid . "
        public static readonly String VERITAS_JOB_START_TIME_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_024", 2);
        //Veritas Backup Exec - the job status is invalid . "
        public static readonly String VERITAS_JOB_STATUS_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_025", 2);

        //"Veritas Backup Exec - specified search-time format is invalid . ";
        public static readonly String VERITAS_TIMEFORMAT_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_026", 2);
        //"Veritas Backup Exec - specified offset format is invalid . ";
        public static readonly String VERITAS_OFFSET_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_027", 2);
        //"Veritas Backup Exec - the job start-time is less than specified time . ";
        public static readonly String VERITAS_JOB_START_TIME_LESS = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_028", 2);
        //"Veritas Backup Exec - the target URI is missing or invalid";
        public static readonly String VERITAS_INVALID_TARGET_URI = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_029", 2);
        //"Veritas Backup Exec - ODBC driver Name is missing or invalid";
        public static readonly String VERITAS_INVALID_DRIVERNAME = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_030", 2);
        //"Veritas Backup Exec - Instance is missing or invalid";
        public static readonly String VERITAS_INVALID_INSTANCE = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_031", 2);
        //"Veritas Backup Exec - DB Name is missing or invalid";
        public static readonly String VERITAS_INVALID_DBNAME = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_032", 2);
        //"Veritas Backup Exec - DB Port is missing or invalid";
        public static readonly String VERITAS_INVALID_DBPORT = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_033", 2);
        //"Veritas Backup Exec - DB Account is missing or invalid";
        public static readonly String VERITAS_INVALID_DBACCOUNT = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_034", 2);
        //"Veritas Backup Exec - DB Password is missing or invalid";
        public static readonly String VERITAS_INVALID_DBPASSWD = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_035", 2);
        //"Veritas Backup ExecVeritas Backup Exec - Job type is missing or invalid";
        public static readonly String VERITAS_INVALID_JOB_TYPES = NLocalMsg.Get_Exception_String("AG_ERR_VERIT_036", 2);                
        #endregion

        #endregion
    }

    /// <summary>
    /// These texts are fixed English and are not localized, unlike ErrorCode. Most end in a space
    /// or ": " so the caller can append a value.
    /// </summary>
    public static class ReturnString
    {       
        #region ODBC SQL Server Query
        //"Connect/Authenticate OK"
        public static readonly String ODBC_ConnectionSuccessful = "Connect/Authenticate OK";
        #endregion

        #region Veritas
        #region Veritas RetriveFileSegment
        //"Logfile is "
        public static readonly String VERITAS_FILE_IS = "Logfile is ";
        #endregion 

        #region Veritas omconnector
        //"The logfile contains the specfied string: "
        public static readonly String VERITAS_SEARCH_FOUND = "The logfile contains the specfied string: ";
        //"The logfile does not contatin the specified string: "
        public static readonly String VERITAS_SEARCH_NOT_FOUND = "The logfile does not contatin the specified string: ";
        //"The logfile contains the job status specified: "
        public static readonly String VERITAS_JOBSTATUS_FOUND = "The logfile contains the job status specified: ";
        #endregion
        #endregion
    }
}
