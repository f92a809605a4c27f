// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.CommandCollection): the
// commands of a pipeline.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public sealed class CommandCollection : Collection<Command>
    {
        internal CommandCollection()
        {
        }

        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents));
        }
    }
}
