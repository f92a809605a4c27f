// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.EventLogRecord), absent in Mono: an event
// of a classic log seen through the newer API, as Windows shows classic events: the record number is the entry
// index, the event id the low 16 bits of the instance id, the level follows the entry type (audits have level 0
// and an audit keyword), and the task is the category.
using System.Security.Principal;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogRecord : EventRecord
    {
        private const long KeywordClassic = 0x80000000000000L;
        private const long KeywordAuditSuccess = 0x20000000000000L;
        private const long KeywordAuditFailure = 0x10000000000000L;

        private readonly EventLogEntry _entry;
        private readonly string _logName;

        internal EventLogRecord(EventLogEntry entry, string logName)
        {
            _entry = entry;
            _logName = logName;
        }

        public override int Id
        {
            get { return (int)(_entry.InstanceId & 0xFFFF); }
        }

        public override byte? Level
        {
            get
            {
                switch (_entry.EntryType)
                {
                    case EventLogEntryType.Error: return 2;
                    case EventLogEntryType.Warning: return 3;
                    case EventLogEntryType.SuccessAudit:
                    case EventLogEntryType.FailureAudit: return 0;
                    default: return 4;
                }
            }
        }

        public override int? Task
        {
            get { return _entry.CategoryNumber; }
        }

        public override long? Keywords
        {
            get
            {
                switch (_entry.EntryType)
                {
                    case EventLogEntryType.SuccessAudit: return KeywordClassic | KeywordAuditSuccess;
                    case EventLogEntryType.FailureAudit: return KeywordClassic | KeywordAuditFailure;
                    default: return KeywordClassic;
                }
            }
        }

        public override long? RecordId
        {
            get { return _entry.Index; }
        }

        public override string ProviderName
        {
            get { return _entry.Source; }
        }

        /// <summary>
        /// Classic sources have no provider GUID.
        /// </summary>
        public override Guid? ProviderId
        {
            get { return null; }
        }

        public override string LogName
        {
            get { return _logName; }
        }

        public override string MachineName
        {
            get { return _entry.MachineName; }
        }

        /// <summary>
        /// The SID of the user the entry names; null when it names none.
        /// </summary>
        public override SecurityIdentifier UserId
        {
            get
            {
                if (string.IsNullOrEmpty(_entry.UserName))
                {
                    return null;
                }
                return (SecurityIdentifier)new NTAccount(_entry.UserName).Translate(typeof(SecurityIdentifier));
            }
        }

        public override DateTime? TimeCreated
        {
            get { return _entry.TimeGenerated; }
        }

        /// <summary>
        /// The category text; null for category 0, which classic events use for none.
        /// </summary>
        public override string TaskDisplayName
        {
            get { return _entry.CategoryNumber == 0 ? null : _entry.Category; }
        }

        public override string FormatDescription()
        {
            return _entry.Message;
        }
    }
}
