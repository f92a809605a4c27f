// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    /// <summary>
    /// A driver update; the catalog's updates of type Driver.
    /// </summary>
    public interface IWindowsDriverUpdate2 : IUpdate2
    {
        string DriverClass { get; }
    }
}
