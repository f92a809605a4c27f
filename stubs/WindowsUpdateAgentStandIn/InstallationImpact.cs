// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public enum InstallationImpact
    {
        iiNormal = 0,
        iiMinor = 1,
        iiRequiresExclusiveHandling = 2
    }
}
