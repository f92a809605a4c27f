// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.Runspace): a PowerShell
// session whose variables and functions last from one pipeline to the next. Open starts its pwsh
// process and Close ends it.
using System.Collections;

namespace System.Management.Automation.Runspaces
{
    public class Runspace : IDisposable
    {
        private readonly SessionStateProxy sessionStateProxy;
        private PowerShellProcess process;

        internal Runspace()
        {
            sessionStateProxy = new SessionStateProxy(this);
        }

        public SessionStateProxy SessionStateProxy
        {
            get { return sessionStateProxy; }
        }

        public void Open()
        {
            if (process != null)
            {
                throw new InvalidOperationException("The runspace is already open.");
            }
            process = new PowerShellProcess();
        }

        public void Close()
        {
            if (process != null)
            {
                process.Dispose();
                process = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public Pipeline CreatePipeline(string command)
        {
            Pipeline pipeline = new Pipeline(this);
            pipeline.Commands.AddScript(command);
            return pipeline;
        }

        /// <summary>
        /// A failure the pwsh side reports is thrown as RuntimeException.
        /// </summary>
        internal Hashtable Request(Hashtable request)
        {
            if (process == null)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            Hashtable reply = process.Request(request);
            Hashtable failure = reply["Failure"] as Hashtable;
            if (failure != null)
            {
                throw new RuntimeException((string)failure["Message"]);
            }
            return reply;
        }
    }
}
