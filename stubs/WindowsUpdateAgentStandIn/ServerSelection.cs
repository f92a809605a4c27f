// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public enum ServerSelection
    {
        ssDefault = 0,
        ssManagedServer = 1,
        ssWindowsUpdate = 2,
        ssOthers = 3
    }
}
