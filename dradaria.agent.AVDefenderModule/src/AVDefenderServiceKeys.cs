/*
 * Constants shared by the AVDefender modules: message texts, status threshold levels, keys for
 * action and detection type lists, event log field names for several event groups, and date format
 * patterns. There is no behaviour here; callers read the constants directly.
 */
using System;

namespace dradaria.agent.AVDefenderModule
{
    public class AVDefenderServiceKeys
    {
        /// <summary>
        /// Five dollar signs. Because this is a const, its value is compiled into each caller, so
        /// changing it means rebuilding those callers.
        /// </summary>
        public const string DELIMITER = "$$$$$";

        //Status messages
        public const string NO_ERRORS_DETECTED = "No errors detected";
        public const string NORMAL_MESSAGE = "Normal";
        public const string WARNING_MESSAGE = "Warning";
        public const string WARNING_MESSAGE_REBOOT_REQUIRED = "Warning - Reboot is required.";
        public const string NO_MESSAGE = "No";
        public const string YES_MESSAGE = "Yes";

        //Threshold values
        public const int THRESHOLD_NORMAL = 0;
        /// <summary>
        /// The thresholds rise with severity: normal is 0, warning is 1 and failed is 2, so a
        /// larger number is the worse state.
        /// </summary>
        public const int THRESHOLD_WARNING = 1;
        public const int THRESHOLD_FAILED = 2;

        //Detection type list key
        public const string DETECTION_TYPE_LIST_KEY = "Detection_Type_List";

        //Action lists keys
        public const string FAILED_STATUS_LIST_KEY = "Failed_Actions_List";
        /// <summary>
        /// Each action list key's value says Actions where the constant name says STATUS, so
        /// searching by name will not find the value.
        /// </summary>
        public const string WARNING_STATUS_LIST_KEY = "Warning_Actions_List";
        public const string NORMAL_STATUS_LIST_KEY = "Normal_Actions_List";
        /// <summary>
        /// Unlike the other keys, this value is all lowercase, so case-sensitive lookups must use
        /// it exactly.
        /// </summary>
        public const string HIGHWATERMARK_KEY = "highwatermark";

        //Event log keys
        public const string AVDEFENDER_ERROR = "AVDEFENDER_ERROR";
        /// <summary>
        /// Each of these event log keys has a value that repeats its constant name, except the time
        /// stamp key.
        /// </summary>
        public const string AVDEFENDER_ID = "AVDEFENDER_ID";
        public const string AVDEFENDER_PATH = "AVDEFENDER_PATH";
        public const string AVDEFENDER_THREAT = "AVDEFENDER_THREAT";
        /// <summary>
        /// The name is spelled STEMP, but callers get the string AVDEFENDER_TIME_STAMP.
        /// </summary>
        public const string AVDEFENDER_TIME_STEMP = "AVDEFENDER_TIME_STAMP";
        public const string AVDEFENDER_EVENT_STATUS = "AVDEFENDER_EVENT_STATUS";

        //Date Time Keys
        public const string DATE_FORMATTER = "yyyy-MMM-dd HH:mm:ss tt";
        /// <summary>
        /// Numeric month, 24-hour time and no designator; the display format above instead gives an
        /// abbreviated month name and adds an AM/PM designator with tt after the 24-hour HH.
        /// </summary>
        public const string DATE_FORMATTER_FOR_EVENT_SUBMITION = "yyyy-MM-dd HH:mm:ss";

        //Resume Resume Status Key
        public const string RESUME_NORMAL = "RESUME_NORMAL";

        //Event log keys
        public const string AVDEFENDER_MALWARE_NAME = "AVDEFENDER_MALWARE_NAME";
        /// <summary>
        /// Malware detail keys; each value matches its constant name.
        /// </summary>
        public const string AVDEFENDER_MALWARE_DESCRIPTION = "AVDEFENDER_MALWARE_DESCRIPTION";
        public const string AVDEFENDER_MALWARE_TYPE = "AVDEFENDER_MALWARE_TYPE";
        public const string AVDEFENDER_MALWARE_FINAL_STATUS = "AVDEFENDER_MALWARE_FINAL_STATUS";

        //Event log keys
        public const string AVDEFENDER_FREYA_EVENT_STATUS = "AVDEFENDER_FREYA_EVENT_STATUS";
        /// <summary>
        /// These keys cover the malware object, path, QUARID, state, taken actions and threat
        /// details, plus antiphishing URL and user fields, and all carry the AVDEFENDER_FREYA_
        /// prefix in both name and value.
        /// </summary>
        public const string AVDEFENDER_FREYA_MALWARE_TYPE = "AVDEFENDER_FREYA_MALWARE_TYPE";
        public const string AVDEFENDER_FREYA_MALWARE_OBJECT = "AVDEFENDER_FREYA_MALWARE_OBJECT";
        public const string AVDEFENDER_FREYA_MALWARE_PATH = "AVDEFENDER_FREYA_MALWARE_PATH";
        public const string AVDEFENDER_FREYA_MALWARE_QUARID = "AVDEFENDER_FREYA_MALWARE_QUARID";
        public const string AVDEFENDER_FREYA_MALWARE_STATE = "AVDEFENDER_FREYA_MALWARE_STATE";
        public const string AVDEFENDER_FREYA_MALWARE_TAKEN_ACTIONS = "AVDEFENDER_FREYA_MALWARE_TAKEN_ACTIONS";
        public const string AVDEFENDER_FREYA_MALWARE_THREAT_NAME = "AVDEFENDER_FREYA_MALWARE_THREAT_NAME";
        public const string AVDEFENDER_FREYA_MALWARE_THREAT_TYPE = "AVDEFENDER_FREYA_MALWARE_THREAT_TYPE";
        public const string AVDEFENDER_FREYA_TIME_STAMP = "AVDEFENDER_FREYA_TIME_STAMP";
        public const string AVDEFENDER_FREYA_MODULE = "AVDEFENDER_FREYA_MODULE";
        public const string AVDEFENDER_FREYA_ANTIPHISHING_URL = "AVDEFENDER_FREYA_ANTIPHISHING_URL";
        public const string AVDEFENDER_FREYA_ANTIPHISHING_USER_NAME = "AVDEFENDER_FREYA_ANTIPHISHING_USER_NAME";
        public const string AVDEFENDER_FREYA_ANTIPHISHING_USER_SID = "AVDEFENDER_FREYA_ANTIPHISHING_USER_SID";
        public const string AVDEFENDER_FREYA_ANTIPHISHING_TYPE = "AVDEFENDER_FREYA_ANTIPHISHING_TYPE";

        /// <summary>
        /// Behaviour scan keys carry the AVDEFENDER_BEHAVIOUR_SCAN_ prefix in both name and value.
        /// </summary>
        public const string AVDEFENDER_BEHAVIOUR_SCAN_EVENT_STATUS = "AVDEFENDER_BEHAVIOUR_SCAN_EVENT_STATUS";
        public const string AVDEFENDER_BEHAVIOUR_SCAN_EVENT_TYPE = "AVDEFENDER_BEHAVIOUR_SCAN_EVENT_TYPE";
        public const string AVDEFENDER_BEHAVIOUR_SCAN_IMAGE_PATH = "AVDEFENDER_BEHAVIOUR_SCAN_IMAGE_PATH";
        public const string AVDEFENDER_BEHAVIOUR_SCAN_EXPLOIT_NAME = "AVDEFENDER_BEHAVIOUR_SCAN_EXPLOIT_NAME";
        public const string AVDEFENDER_BEHAVIOUR_SCAN_TIME_STAMP = "AVDEFENDER_BEHAVIOUR_SCAN_TIME_STAMP";
        public const string AVDEFENDER_BEHAVIOUR_SCAN_MODULE = "AVDEFENDER_BEHAVIOUR_SCAN_MODULE";

    }
}
