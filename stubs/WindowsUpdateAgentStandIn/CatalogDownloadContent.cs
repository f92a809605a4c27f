// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    internal class CatalogDownloadContent : IUpdateDownloadContent
    {
        public CatalogDownloadContent(string downloadUrl)
        {
            DownloadUrl = downloadUrl;
        }

        public string DownloadUrl { get; private set; }
    }
}
