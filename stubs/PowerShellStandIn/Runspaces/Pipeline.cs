// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.Pipeline): commands run
// together in a runspace, with their output and the errors they wrote.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Unlike PowerShell's abstract, in-process Pipeline, this concrete one sends all its scripts
    /// to pwsh in one request, so output comes back deserialized rather than as live objects.
    /// </summary>
    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;
        private readonly CommandCollection commands = new CommandCollection();
        private PipelineReader<object> error = new PipelineReader<object>(new object[0]);
        private bool invoked;
        private bool disposed;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public CommandCollection Commands
        {
            get { return commands; }
        }

        /// <summary>
        /// The ErrorRecords written by the last invocation.
        /// </summary>
        public PipelineReader<object> Error
        {
            get { return error; }
        }

        /// <summary>
        /// Runs the commands once. A terminating error throws RuntimeException; errors the script
        /// only wrote are in Error.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("Pipeline");
            }
            if (invoked)
            {
                throw new InvalidOperationException("A pipeline can be invoked only once.");
            }
            if (commands.Count == 0)
            {
                throw new InvalidOperationException("The pipeline has no commands.");
            }
            invoked = true;

            ArrayList scripts = new ArrayList();
            foreach (Command command in commands)
            {
                scripts.Add(command.CommandText);
            }
            Hashtable request = new Hashtable();
            request["Op"] = "Invoke";
            request["Scripts"] = scripts;
            Hashtable reply = runspace.Request(request);

            List<object> records = new List<object>();
            foreach (object message in AsList(reply["Errors"]))
            {
                // Errors come back as text alone, where PowerShell's ErrorRecord also holds the
                // exception and category.
                records.Add(new ErrorRecord((string)message));
            }
            error = new PipelineReader<object>(records);

            Collection<PSObject> output = new Collection<PSObject>();
            foreach (object item in AsList(reply["Output"]))
            {
                output.Add(item == null ? null : CliXml.AsPSObject(item));
            }
            return output;
        }

        public void Dispose()
        {
            disposed = true;
        }

        private static IEnumerable AsList(object value)
        {
            return value as IEnumerable ?? new object[0];
        }
    }
}
