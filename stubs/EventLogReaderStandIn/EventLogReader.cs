// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.EventLogReader), absent in Mono: reads
// the events of a log that System.Diagnostics.EventLog holds (on Mono, what EventLog.WriteEntry wrote to the
// MONO_EVENTLOG_TYPE store), oldest first or, with ReverseDirection, newest first.
using System.Collections.Generic;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogReader : IDisposable
    {
        private readonly string _logName;
        private readonly List<EventLogEntry> _entries = new List<EventLogEntry>();
        private int _position;

        /// <summary>
        /// Takes the events the log holds now; events written later are not read.
        /// </summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            if (eventQuery == null)
            {
                throw new ArgumentNullException("eventQuery");
            }
            _logName = eventQuery.Path;
            string machineName = eventQuery.Session == null ? "." : eventQuery.Session.Server;
            if (!EventLog.Exists(_logName, machineName))
            {
                throw new InvalidOperationException("The event log " + _logName + " does not exist on " + machineName);
            }
            using (EventLog log = new EventLog(_logName, machineName))
            {
                foreach (EventLogEntry entry in log.Entries)
                {
                    _entries.Add(entry);
                }
            }
            _entries.Sort((a, b) => a.Index.CompareTo(b.Index));
            if (eventQuery.ReverseDirection)
            {
                _entries.Reverse();
            }
        }

        /// <summary>
        /// The next event, or null after the last one.
        /// </summary>
        public EventRecord ReadEvent(TimeSpan timeout)
        {
            if (_position >= _entries.Count)
            {
                return null;
            }
            return new EventLogRecord(_entries[_position++], _logName);
        }

        public void Dispose()
        {
            _entries.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
