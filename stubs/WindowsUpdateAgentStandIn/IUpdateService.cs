// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IUpdateService
    {
        string ServiceID { get; }

        string Name { get; }

        /// <summary>
        /// Null for a service reached through the public update site.
        /// </summary>
        string ServiceUrl { get; }
    }
}
