// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    /// <summary>
    /// The services the catalog registers.
    /// </summary>
    internal class UpdateServiceManager : IUpdateServiceManager
    {
        public IUpdateServiceCollection Services
        {
            get
            {
                lock (UpdateCatalog.Sync)
                {
                    return new UpdateServiceList(UpdateCatalog.Current.Services);
                }
            }
        }
    }
}
