// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.RunspaceFactory): makes the
// runspaces scripts run in.
namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }
}
