// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    /// <summary>
    /// Entry point: makes the searcher, downloader, installer and service manager.
    /// </summary>
    public class UpdateSession
    {
        public int UserLocale { get; set; }

        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new UpdateSearcher();
        }

        public IUpdateServiceManager CreateUpdateServiceManager()
        {
            return new UpdateServiceManager();
        }

        public UpdateDownloader CreateUpdateDownloader()
        {
            return new UpdateDownloader();
        }

        public IUpdateInstaller CreateUpdateInstaller()
        {
            return new UpdateInstaller();
        }
    }
}
