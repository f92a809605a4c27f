// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.IO;
using System.Net;

namespace WUApiLib
{
    /// <summary>
    /// Fetches the download contents of its updates (and of their bundled updates) into the
    /// download cache: local paths and file URLs are copied, other URLs are fetched over the
    /// network. An update whose contents all arrive is marked downloaded in the catalog.
    /// </summary>
    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        public IDownloadResult Download()
        {
            int done = 0;
            int lastError = 0;
            foreach (IUpdate update in Updates)
            {
                int error = DownloadOne((CatalogUpdate)update);
                if (error == 0)
                {
                    done++;
                }
                else
                {
                    lastError = error;
                }
            }
            OperationResultCode code = done == Updates.Count ? OperationResultCode.orcSucceeded
                : done > 0 ? OperationResultCode.orcSucceededWithErrors : OperationResultCode.orcFailed;
            return new DownloadResult(code, done == Updates.Count ? 0 : lastError);
        }

        private static int DownloadOne(CatalogUpdate update)
        {
            UpdateCollection bundled = update.BundledUpdates;
            foreach (IUpdate part in bundled)
            {
                int error = DownloadOne((CatalogUpdate)part);
                if (error != 0)
                {
                    return error;
                }
            }

            string cache = Path.Combine(UpdateCatalog.Current.DownloadCacheDirectory, update.Identity.UpdateID);
            try
            {
                foreach (IUpdateDownloadContent content in update.DownloadContents)
                {
                    Directory.CreateDirectory(cache);
                    Uri uri = new Uri(content.DownloadUrl, UriKind.RelativeOrAbsolute);
                    string target = Path.Combine(cache, Path.GetFileName(uri.IsAbsoluteUri ? uri.LocalPath : content.DownloadUrl));
                    if (!uri.IsAbsoluteUri || uri.IsFile)
                    {
                        File.Copy(uri.IsAbsoluteUri ? uri.LocalPath : content.DownloadUrl, target, true);
                    }
                    else
                    {
                        using (var client = new WebClient())
                        {
                            client.DownloadFile(uri, target);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return e.HResult != 0 ? e.HResult : CatalogUpdate.FileNotFound;
            }

            if (bundled.Count == 0)
            {
                update.MarkDownloaded();
            }
            return 0;
        }
    }
}
