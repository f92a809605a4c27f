/*
 * Turns Windows event log records, from either the newer EventRecord API or the classic
 * EventLogEntry API, into one NA_EventLogEntry shape. String fields get fixed defaults instead of
 * null. Each constructor fills the fields and then calls CreateMD5Signature last, so both hashes
 * read the final values. Entries sort by record number through CompareTo, and AddDuplicate keeps a
 * repeat count. FilterRule and NARange are plain value types with no logic here.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;

using dradaria.agent.framework;


namespace dradaria.agent.module.WinEventLogModule
{
    public class NA_EventLogEntry : IComparable<NA_EventLogEntry>
    {
        public string Category { get { return m_strCategory; } }
        public string Type { get { return m_strType; } }
        public string LogName { get { return m_strLogName; } }
        public string ComputerName { get { return m_strComputerName; } }
        public string UserName { get { return m_strUserName; } }
        public string Description { get { return m_strDescription; } }
        public string Source { get { return m_strSource; } }
        public uint EventID { get { return m_iEventID; } }
        public DateTime TimeStamp { get { return m_TimeStamp; } }
        public uint RecordNumber { get { return m_iRecordNumber; } }
        public int DuplicatNum { get { return m_iDuplicateNumber; } }
        public string Signature { get { return m_strMD5; } }
        public string MD5Signature { get { return m_strMD5Sign; } }

        /// <summary>
        /// Used when FormatDescription yields null; the classic constructor assigns the same text
        /// inline instead of reading this field.
        /// </summary>
        private string descriptionErrorMsg =  "The description for Event cannot be found. The local computer may not have the necessary registry information or message DLL files to display messages from a remote computer. You may be able to use the /AUXSOURCE= flag to retrieve this description; see Help and Support for details.";

        private bool bNewFormat;
        private string m_strCategory;
        private string m_strType;
        private string m_strLogName = string.Empty;
        private string m_strComputerName;
        private string m_strUserName;
        private string m_strDescription;
        private string m_strSource;
        private uint m_iEventID;
        private DateTime m_TimeStamp;
        private uint m_iRecordNumber;
        /// <summary>
        /// Starts at 0 in every constructor path and changes only through AddDuplicate.
        /// </summary>
        private int m_iDuplicateNumber;
        private string m_strMD5;
        private string m_strMD5Sign;

        /// <summary>
        /// Leaves every string empty and TimeStamp at DateTime.MinValue, so both signature fields
        /// are empty strings rather than real hashes.
        /// </summary>
        public NA_EventLogEntry()
        {
            m_strMD5 = m_strCategory = m_strType = m_strComputerName = m_strUserName = m_strDescription
                     = m_strSource = m_strMD5 = m_strMD5Sign = string.Empty;
            m_iEventID = m_iRecordNumber = 0;
            m_iDuplicateNumber = 0;
        }

        /// <summary>
        /// The area variable records the current step so the outer catch can log where a failure
        /// happened. If any step throws, the remaining steps are skipped and any field not yet set
        /// stays null, including both signatures.
        /// </summary>
        public NA_EventLogEntry(EventRecord entry, String logName, AgentLog logger)
        {
            string area = "";       // for logging purposes
            try
            {
                bNewFormat = true;
                if (logger.IsDebugEnabled) { logger.DebugFormat("Source: {0}", entry.ProviderName); }
                
                area = "TaskDisplayName";
                // Category
                try
                {
                    // Try to get the task display name
                    if (!String.IsNullOrEmpty(entry.TaskDisplayName))
                    {
                        m_strCategory = entry.TaskDisplayName;
                    }
                    // Or the task name
                    else
                    {
                        // Task might not be published to the classic log, use event.Task instead.
                        if (logger.IsDebugEnabled) { logger.DebugFormat("TaskDisplayName is null. event.Task: {0}", entry.Task); }
                        // Task is nullable, and both null and zero fall through to "None"; for
                        // example, Task 12 gives the category "(12)".
                        if (entry.Task != null && entry.Task > 0)
                        {
                            m_strCategory = String.Format("({0})", entry.Task);
                        }
                        // Or just leave "None".
                        else
                        {
                            m_strCategory = "None";
                        }
                    }   
                }
                catch (Exception)
                {
                    m_strCategory = "None";
                }
                if (logger.IsDebugEnabled) { logger.DebugFormat("Category: {0} ", m_strCategory); }
                
                // The comparison ignores case, so "Security" and "SECURITY" both take the keyword
                // path.
                bool fIsSecurityLog = string.Compare(logName, "security", true) == 0;

                // Type
                area = "Type";
                if (fIsSecurityLog)
                {
                    long? k = entry.Keywords;
                    if (k != null)
                    {
                        // Success is tested first, so it wins if both audit bits are set. If
                        // neither bit is set, or Keywords is null, m_strType stays null.
                        if ((k & 0x20000000000000) == 0x20000000000000) { m_strType = "successaudit"; }
                        else if ((k & 0x10000000000000) == 0x10000000000000) { m_strType = "failureaudit"; }
                    }
                }
                else
                {
                    // For every log other than security, the type comes from the record's Level.
                    m_strType = WinEventLog.NewEventTypeToString(entry.Level);
                }

                // Computer name
                area = "ComputerName";
                m_strComputerName = entry.MachineName;
                if (m_strComputerName == null)
                {
                    m_strComputerName = string.Empty;
                }

                // UserName. For security logs, the name obtained with 'UserId' is the SID.
                area = "UserName";
                // When UserId is null, m_strUserName is still unset, so the check below gives it
                // "N/A".
                SecurityIdentifier sid = entry.UserId;
                if (sid != null)
                {
                    m_strUserName = sid.ToString();
                }
                if (m_strUserName == null)
                {
                    m_strUserName = "N/A";
                }

                // Description
                area = "Desc";
                try
                {
                    // A throw here is logged only as a warning, and the description then falls to
                    // the null check below, the same as a null return.
                    m_strDescription = entry.FormatDescription();
                }
                catch (Exception ex)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("m_strDescription retrieval failed with exception: {0}", ex.Message);
                    }
                }
                if (m_strDescription == null)
                {
                    m_strDescription = descriptionErrorMsg;
                    if (logger.IsErrorEnabled) { logger.Error("EventRecord.FormatDescription() returns null"); }
                }

                area = "Provider";
                m_strSource = entry.ProviderName;
                // Falls back to the provider GUID text only when no provider name exists and the
                // ID has a value; otherwise the source becomes empty.
                if (m_strSource == null && entry.ProviderId.HasValue)
                {
                    m_strSource = entry.ProviderId.ToString();
                }
                if (m_strSource == null)
                {
                    m_strSource = string.Empty;
                }

                area = "ID";
                // Id is an int, so the cast keeps its bit pattern in the unsigned field.
                m_iEventID = (uint)entry.Id;
                area = "LogName";
                m_strLogName = entry.LogName;
                if (m_strLogName == null)
                {
                    m_strLogName = string.Empty;
                }

                // RecordId is a nullable long; .Value throws when it is null, and the outer catch
                // then leaves TimeStamp and both signatures unset.
                area = "RecNo";
                // NB: This entry.RecordId in new format is unsigned. Events indicate a RecordId of -1, which is bazaar if cast into int, hence uints for RecordNumber and EventId.
                m_iRecordNumber = (uint)entry.RecordId.Value;
                
                area = "Date";
                // When TimeCreated is null, the timestamp stays DateTime.MinValue, and that value
                // still goes into the timed signature.
                if (entry.TimeCreated != null)
                {
                    m_TimeStamp = entry.TimeCreated.Value;
                }

                area = "Sig";
                // Must run after every field above is set, because both hashes read the fields.
                CreateMD5Signature();

                area = "done";
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) { logger.ErrorFormat("NA_EventLogEntry: an unexpected execption has occurred:{0}:{1}", area, ex.Message); } 
            }
        }

        /// <summary>
        /// This constructor has no overall try/catch, so an exception from Index or TimeGenerated
        /// reaches the caller. Only the type and the event ID have local fallbacks.
        /// </summary>
        public NA_EventLogEntry(EventLogEntry entry, String logName, AgentLog logger)
        {
            if (entry.Category != null)
            {
                m_strCategory = entry.Category;
            }
            else
            {
                m_strCategory = "None";
            }
            try
            {
                m_strType = entry.EntryType.ToString();
                // An EntryType value of 0 has no enum name, so ToString returns "0", which is
                // mapped to Information.
                if (m_strType.Equals("0")) { m_strType = "Information"; }
            }
            catch (Exception exception)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("NA_EventLogEntry:entry.EntryType retrieval failed with exception:{0},setting it to information", exception.Message);
                }
                m_strType = "Information";
            }
            if (entry.MachineName != null)
            {
                m_strComputerName = entry.MachineName;
            }
            else
            {
                m_strComputerName = string.Empty;
            }
            if (entry.UserName != null)
            {
                m_strUserName = entry.UserName;
            }
            else
            {
                m_strUserName = "N/A";
            }
            if (entry.Message != null)
            {
                m_strDescription = entry.Message;
            }
            else
            {
                m_strDescription = "The description for Event cannot be found. The local computer may not have the necessary registry information or message DLL files to display messages from a remote computer. You may be able to use the /AUXSOURCE= flag to retrieve this description; see Help and Support for details.";
            }
            if (entry.Source != null)
            {
                m_strSource = entry.Source;
            }
            else
            {
                m_strSource = string.Empty;
            }
            try
            {
                // The cast comes first and then the mask keeps the low 16 bits. For example, an
                // InstanceId of 0x400001F4 gives 0x1F4, which is 500.
                m_iEventID = (uint)entry.InstanceId & 0xffff;
            }
            catch (Exception)
            {
                m_iEventID = 0;
            }
            // The log name comes from the caller's argument here, while the EventRecord
            // constructor reads it from the record itself.
            if (logName != null)
            {
                m_strLogName = logName;
            }
            else
            {
                m_strLogName = string.Empty;
            }
            // Index is an int, so the cast keeps its bit pattern in the unsigned field.
            m_iRecordNumber = (uint)entry.Index;
            m_TimeStamp = entry.TimeGenerated;
            CreateMD5Signature();
        }

        /// <summary>
        /// Orders by record number only, so two entries with the same number compare equal even if
        /// every other field differs. Any entry sorts after null. For example, record 5 against
        /// record 9 returns -1.
        /// </summary>
        public int CompareTo(NA_EventLogEntry naEntry)
        {
            if (naEntry == null) { return 1; }
            if (m_iRecordNumber < naEntry.m_iRecordNumber) { return -1; }
            if (m_iRecordNumber == naEntry.m_iRecordNumber) { return 0; }
            return 1;
        }

        /// <summary>
        /// Builds two 32-character hex MD5 strings from the fields, concatenated with no
        /// separators, so "ab"+"c" and "a"+"bc" hash the same. Description, type, log name and
        /// record number are not included, so events that differ only in those fields share both
        /// hashes. It always returns true.
        /// </summary>
        public bool CreateMD5Signature()
        {
            string strWholeSigString;
            //Create a md5 signature without timestamp
            strWholeSigString = m_strCategory + m_strComputerName + m_strUserName + m_strSource + string.Format("{0}", m_iEventID);

            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] workfulBuffer = System.Text.Encoding.UTF8.GetBytes(strWholeSigString);
            workfulBuffer = md5.ComputeHash(workfulBuffer);
            System.Text.StringBuilder bufferForHash = new System.Text.StringBuilder();

            foreach (byte b in workfulBuffer)
            {
                // "x2" already writes two lowercase hex digits per byte, so 16 hash bytes give 32
                // characters.
                bufferForHash.Append(b.ToString("x2").ToLower());
            }

            m_strMD5 = bufferForHash.ToString();

            //create a md5 signature with timestamp
            strWholeSigString = m_strCategory + m_strComputerName + m_strUserName + m_strSource + string.Format("{0}", m_iEventID) + m_TimeStamp.ToString();

            // Unlike m_strMD5, this second hash appends the timestamp through DateTime.ToString(),
            // which follows the current culture. The same event can therefore give different
            // MD5Signature values under different culture settings.
            md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            workfulBuffer = System.Text.Encoding.UTF8.GetBytes(strWholeSigString);
            workfulBuffer = md5.ComputeHash(workfulBuffer);
            bufferForHash = new System.Text.StringBuilder();

            foreach (byte b in workfulBuffer)
            {
                bufferForHash.Append(b.ToString("x2").ToLower());
            }

            m_strMD5Sign = bufferForHash.ToString();

            return true;
        }

        /// <summary>
        /// Only increments the counter; the entry does nothing else with the count, and the callers
        /// decide when to call it.
        /// </summary>
        public void AddDuplicate()
        {
            m_iDuplicateNumber++;
        }
    }

    /// <summary>
    /// Names two combination modes with fixed underlying values 0 and 1; nothing shown here reads
    /// them.
    /// </summary>
    public enum FilterRule : int
    {
        AND = 0,
        OR = 1
    }

    /// <summary>
    /// Holds an unsigned lower and upper bound with no check that m_uiMin is at most m_uiMax.
    /// </summary>
    struct NARange
    {
        public uint m_uiMin;
        public uint m_uiMax;
    }
}
