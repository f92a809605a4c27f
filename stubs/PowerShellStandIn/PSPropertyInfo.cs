// Stand-in for Windows PowerShell (System.Management.Automation.PSPropertyInfo): a property member of a
// PSObject.
namespace System.Management.Automation
{
    public abstract class PSPropertyInfo : PSMemberInfo
    {
    }
}
