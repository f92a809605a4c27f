// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2
    }
}
