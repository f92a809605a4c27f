// Stand-in for Windows PowerShell (System.Management.Automation.PSMemberInfo): a named member of a
// PSObject.
namespace System.Management.Automation
{
    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }

        public abstract object Value { get; set; }
    }
}
