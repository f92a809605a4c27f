// Stand-in for Windows PowerShell (System.Management.Automation.PSCustomObject): the base object of a
// PSObject that is only a bag of note properties.
namespace System.Management.Automation
{
    public class PSCustomObject
    {
        internal PSCustomObject()
        {
        }
    }
}
