/*
 * Fetches a file over HTTP or HTTPS into a local path, and checks a local file against a SHA-1
 * checksum and size supplied by the server. DownloadFromServer builds a full URL from ServerConfig
 * and takes its proxy from ServerProxy. The Download overloads try DownloadFile once with the
 * given proxy and once more with an empty WebProxy. DownloadFile writes the response to disk under
 * one static lock and reports any failure as GenericException. CompareFile does not take part in
 * downloading and uses SHA1Helper.
 */
using System;
using System.Net;
using System.IO;
using log4net;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.util
{
    public class FileDownloader
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(FileDownloader)), null, null);

        /// <summary>
        /// Held for the whole of DownloadFile, including the network read, so one slow download
        /// makes every other caller in the process wait.
        /// </summary>
        private static object downloadLock = new object();
        /// <summary>
        /// Buffer size in bytes for each Read from the response stream.
        /// </summary>
        private const int m_downloadBlockSize = 1024;

        public static void DownloadFromServer(string url, string localFileName)
        {
            string completeUrl = "";
            if (url.StartsWith(@"https://") || url.StartsWith(@"http://"))
            {
                completeUrl = url;
            }
            else
            {
                // Backslashes become slashes and a leading slash is ensured, so the path can be
                // appended directly after the host and port.
                url = url.Replace('\\', '/');
                if (!url.StartsWith("/"))
                {
                    url = "/" + url;
                }

                // Any protocol other than "https" (compared ignoring case), including null, falls
                // back to plain http.
                if (string.Compare(ServerConfig.Instance.Protocol, "https", true) == 0)
                {
                    completeUrl = "https://";
                }
                else
                {
                    completeUrl = "http://";
                }

                completeUrl = completeUrl + ServerConfig.Instance.ServerIP + ":" + ServerConfig.Instance.Port.ToString() + url;
            }

            IWebProxy webProxy = ServerProxy.GetWebProxy();
            Download(completeUrl, webProxy, localFileName, false);

        }

        /// <summary>
        /// A null proxy leaves the request's default proxy in place for the first attempt.
        /// </summary>
        public static void Download(string uri, string localFileName)
        {
            Download(uri, null, localFileName, false);
        }

        /// <summary>
        /// Downloads the specified uri.
        /// </summary>
        /// <param name="uri">The uri (URL) to be downloaded.</param>
        /// <param name="localFileName">Name of the local file.</param>
        /// <param name="noCaching">Optional Parameter to indicate whether caching is to be disabled.</param>
        public static void Download(string uri, string localFileName, bool noCaching)
        {
            Download(uri, null, localFileName, noCaching);
        }
        /// <summary>
        /// Any exception from the first attempt triggers exactly one retry, including write and
        /// directory errors. For the first failure only a fixed message is logged, and the caller
        /// finally sees the GenericException from the second attempt.
        /// </summary>
        public static void Download(string uri, IWebProxy webProxy, string localFileName, bool noCaching)
        {
            try
            {
                DownloadFile(uri, webProxy, localFileName, noCaching);
            }
            catch (Exception)
            {
                //if we got an exception, we'll try again 
                //but with an empty proxy.
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Initial download attempt failed - retrying with empty web proxy");
                }
                try
                {
                    // A WebProxy with no address sends the request directly to the server and
                    // bypasses any configured proxy.
                    DownloadFile(uri, new WebProxy(), localFileName, noCaching);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Downloads the specified uri.
        /// </summary>
        /// <param name="uri">The uri (URL) to be downloaded.</param>
        /// <param name="webProxy">The web proxy.</param>
        /// <param name="localFileName">Name of the local file.</param>
        /// <param name="noCaching">Indicate whether to disable caching by the WebClient.</param>
        public static void DownloadFile(string uri, IWebProxy webProxy, string localFileName, bool noCaching)
        {
            lock (downloadLock)
            {
                HttpWebRequest webRequest = null;
                Stream responseStream = null;
                byte[] readBytes = new byte[m_downloadBlockSize];
                try
                {
                    // Parent directories are created before the request is made, so they exist
                    // even if the download then fails.
                    Utility.CreateDirectoriesAsNeeded(localFileName);
                    webRequest = (HttpWebRequest)WebRequest.Create(uri);

                    // Sends the credentials of the current process's security context, for servers
                    // that require Windows authentication.
                    webRequest.Credentials = CredentialCache.DefaultCredentials;

                    if (noCaching)
                    {
                        // NoCacheNoStore makes the request bypass any cache and keeps the response
                        // out of it.
                        System.Net.Cache.HttpRequestCachePolicy cachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                        webRequest.CachePolicy = cachePolicy;
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.Warn("Caching of content is being disabled for this request.");
                        }
                    }

                    if (webProxy != null)
                    {
                        webRequest.Proxy = webProxy;
                    }

                    int offset = 0;

                    // The response is obtained before the old file is deleted, so a failed request
                    // leaves the existing local file untouched. A failure while reading, which
                    // comes after the delete, leaves a partial file.
                    responseStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream();

                    // The delete is needed because the file is opened with FileMode.Append;
                    // without it, the old bytes would stay ahead of the new content.
                    if (File.Exists(localFileName))
                    {
                        File.Delete(localFileName);
                    }

                    using (FileStream writeStream = File.Open(localFileName, FileMode.Append, FileAccess.Write))
                    {
                        // Read returns the number of bytes it filled, which may be fewer than
                        // 1024, and returns 0 at end of stream. offset holds that count, so only
                        // the filled part of the buffer is written.
                        while ((offset = responseStream.Read(readBytes, 0, m_downloadBlockSize)) > 0)
                        {
                            writeStream.Write(readBytes, 0, offset);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The original exception is only logged; the thrown GenericException carries
                    // its message text but does not attach the exception itself as inner
                    // exception.
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Exception ", e);
                    }
                    throw new GenericException(string.Format("Exception caught when downloading file: {0}.  Exception: {1}", localFileName, e.Message));
                }
                finally
                {
                    if (responseStream != null)
                    {
                        // Runs on both success and failure and releases the connection; the
                        // FileStream has already been closed by its using block.
                        responseStream.Close();
                        ((IDisposable)responseStream).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Compares the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="hash">The hash.</param>
        /// <param name="fileSize">Size of the file.</param>
        /// <returns></returns>
        public static bool CompareFile(string filePath, string hash, long fileSize)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("CompareFile: Server checksum for {0} is \"{1}\", Server file size is \"{2}\"", filePath, hash, fileSize);
            }

            bool result = false;
            string localHash = null;

            try
            {
                if (File.Exists(filePath))
                {
                    //if the hash value being passed in doesnt exist, then just return (i.e. cannot check the file)
                    if (string.IsNullOrEmpty(hash))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("CompareFile: File does not require checksum matching.");
                        }
                        result = true;
                    }
                    else
                    {
                        // A hash made only of spaces counts as absent, just like null or empty.
                        if (string.IsNullOrEmpty(hash.Trim()))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("CompareFile: File does not require checksum matching.");
                            }
                            result = true;
                        }
                        else
                        {
                            // The result has no dashes, so it matches the server hash once that
                            // hash's dashes are removed. Null means the file could not be opened
                            // or read.
                            localHash = SHA1Helper.ComputeFileChecksum(filePath);
                            if (localHash != null)
                            {
                                //Need to remove all "-" from the hash value returned by server and calculated localhash (def14bc-28c271039-d899a)
                                hash = hash.Replace("-", "");
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("CompareFile: File checksum is " + localHash);
                                }
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("CompareFile: File checksum from server is " + hash);
                                }
                                // Case is ignored because BitConverter produces uppercase hex,
                                // while the server may send lowercase.
                                if (string.Compare(hash, localHash, true) == 0)
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug("CompareFile: Checksum matches.");
                                    }
                                    // A fileSize of 0 turns off the size check, so a file of any
                                    // length matches when only the hash is given.
                                    if (fileSize == 0)
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        FileInfo fileInfo = new FileInfo(filePath);
                                        Int64 localFileSize = fileInfo.Length;
                                        if (Logger.IsDebugEnabled)
                                        {
                                            Logger.Debug("CompareFile: File size is " + localFileSize);
                                        }
                                        if (localFileSize == fileSize)
                                        {
                                            if (Logger.IsDebugEnabled)
                                            {
                                                Logger.Debug("CompareFile: File size matches.");
                                            }
                                            result = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // File might be in used
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("SHA1Helper.encodeFile() returned null, suppose this means file is in use");
                                }
                                // An unreadable file counts as a match rather than a mismatch.
                                result = true;
                            }
                        }
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CompareFile: File not found {0}.", filePath);
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("CompareFile: Failed to get checksum for file {0}. Error Message = {1}", filePath, e.Message);
                }
            }

            return result;
        }
    }
}
