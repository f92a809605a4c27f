// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.EventLogSession), absent in Mono:
// the machine a query reads from. The logs are opened through System.Diagnostics.EventLog with this machine name.
using System.Security;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogSession : IDisposable
    {
        private readonly string _server;

        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException("server");
            }
            _server = server;
        }

        internal string Server
        {
            get { return _server; }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
