// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.EventLogQuery), absent in Mono: which
// log to read, from which machine, and in which order.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogQuery
    {
        /// <summary>
        /// The query that selects every event of the log, the only one served.
        /// </summary>
        internal const string AllEvents = "*";

        private readonly string _path;
        private readonly PathType _pathType;
        private readonly string _query;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (pathType != PathType.LogName)
            {
                throw new NotSupportedException("Only event logs are read, not log files: " + path);
            }
            if (!string.IsNullOrEmpty(query) && query.Trim() != AllEvents)
            {
                throw new NotSupportedException("Only the query \"*\" (all events) is served: " + query);
            }
            _path = path;
            _pathType = pathType;
            _query = query;
        }

        internal string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// The machine to read from; null reads this machine.
        /// </summary>
        public EventLogSession Session { get; set; }

        /// <summary>
        /// True reads the newest event first.
        /// </summary>
        public bool ReverseDirection { get; set; }
    }
}
