// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.Command): the script text of
// one stage of a pipeline.
namespace System.Management.Automation.Runspaces
{
    public sealed class Command
    {
        internal Command(string script)
        {
            if (script == null)
            {
                throw new ArgumentNullException("script");
            }
            CommandText = script;
        }

        public string CommandText { get; private set; }
    }
}
