/*
 * Collects the agent's log and configuration files into an archive and sends it to an FTP upload
 * server. UploadLogs runs the sequence: it reads the appliance ID from ApplianceConfig.xml and the
 * server address from ServerConfig.xml in the config folder, has Utility build the archive, then
 * uploads it. The upload URL and credentials come from ApplianceConfig.Instance. Most failures are
 * written to the console and not thrown, so a failed step yields a default value or an incomplete
 * upload rather than an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading;

namespace dradaria.agent.framework.util
{
    public class LogFileUploader
    {
        // Log File Transfer/Upload info
        private static string LFT_FTP_URL { get { return ApplianceConfig.Instance.LogUploadURL; } }
        /// <summary>
        /// These properties read ApplianceConfig.Instance on every access, so any value set there
        /// is picked up by the next upload without caching.
        /// </summary>
        private static string LFT_USERNAME { get { return ApplianceConfig.Instance.LogUploadUserName; } }
        private static string LFT_PASSWORD { get { return ApplianceConfig.Instance.LogUploadPassword; } }

        /// <summary>
        /// Gets the appliance ID of the agent
        /// </summary>
        /// <returns>appliance ID</returns>
        private int GetApplianceID()
        {
            // Returned unchanged as 0 when the file is missing, has no ApplianceConfig or
            // ApplianceID element, or the ID is not a number.
            int applianceID = 0;

            try
            {
                string xmlFilePath = Path.Combine(Utility.GetConfigFolder(), "ApplianceConfig.xml");
                // FileShare.ReadWrite lets this read succeed while another handle has the file
                // open for writing.
                using (FileStream fin = new FileStream(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fin))
                    {
                        System.Xml.XPath.XPathDocument xDoc = new System.Xml.XPath.XPathDocument(sr);
                        System.Xml.XPath.XPathNavigator xNav = xDoc.CreateNavigator();

                        // The "//" path matches ApplianceConfig at any depth, and only the first
                        // match is used.
                        System.Xml.XPath.XPathNodeIterator xIterator = xNav.Select("//ApplianceConfig");

                        // We expect exactly 1 top level element "ApplianceConfig"
                        if (xIterator.Count > 0)
                        {
                            xIterator.MoveNext();

                            System.Xml.XPath.XPathNodeIterator applianceIterator = xIterator.Current.Select("ApplianceID");
                            if (applianceIterator.Count > 0)
                            {
                                applianceIterator.MoveNext();
                                // int.Parse throws FormatException for non-numeric text such as
                                // "abc"; the catch below turns that into the default 0.
                                applianceID = int.Parse(applianceIterator.Current.InnerXml);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is written to the console and swallowed, so callers cannot tell a
                // failure from a stored ID of 0.
                Console.WriteLine("GetApplianceID(): Exception caught:");
                Console.WriteLine(ex.ToString());
            }

            return applianceID;
        }

        /// <summary>
        /// Gets the URL of the Agent's appliance
        /// </summary>
        /// <returns>appliance URL</returns>
        private string GetServerURL()
        {
            // Stays as an empty string if anything below fails or the ServerIP element is absent.
            string serverURL = "";

            try
            {
                // Retrieve from ServerConfig.xml
                string xmlFilePath = Path.Combine(Utility.GetConfigFolder(), "ServerConfig.xml");
                using (FileStream fin = new FileStream(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fin))
                    {
                        System.Xml.XPath.XPathDocument xDoc = new System.Xml.XPath.XPathDocument(sr);
                        System.Xml.XPath.XPathNavigator xNav = xDoc.CreateNavigator();

                        System.Xml.XPath.XPathNodeIterator xIterator = xNav.Select("//ServerConfig");

                        // We expect exactly 1 top level element "ServerConfig"
                        if (xIterator.Count > 0)
                        {
                            xIterator.MoveNext();

                            System.Xml.XPath.XPathNodeIterator serverIpIterator = xIterator.Current.Select("ServerIP");
                            if (serverIpIterator.Count > 0)
                            {
                                serverIpIterator.MoveNext();
                                // The ServerIP element's inner XML is used as-is as the URL,
                                // without trimming or validation.
                                serverURL = serverIpIterator.Current.InnerXml;
                            }
                        }
                    }
                }

                
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetServerURL(): Exception caught:");
                Console.WriteLine(ex.ToString());
            }

            return serverURL;
        }

        /// <summary>
        /// Uploads Agent's configuration and log file(s)
        /// </summary>
        public void UploadLogs()
        {
            //Get appliance ID for file upload path
            int applianceID = GetApplianceID();

            //Get Server URL for logging
            string serverURL = GetServerURL();

            // Both values reach the archive step even if they are the defaults 0 and "", because
            // the getters above never report failure.
            Console.WriteLine("Compressing log files...");
            //Compress config and log files
            string fileMask = Utility.ArchiveAllLogAndConfigfiles(applianceID, serverURL);

            //Upload file to the log upload server
            string fileToUpload = fileMask;

            // FileInfo splits the archive path: for "C:\temp\logs.zip", Name is "logs.zip"
            // (appended to the upload URL) and FullName is the absolute path that is read.
            FileInfo info = new FileInfo(fileToUpload);
            string destinationURL = Utility.URLPathCombine(LFT_FTP_URL, info.Name);

            // Upload catches its own URI, I/O and web errors, so UploadLogs returns normally even
            // when nothing was sent.
            Upload(info.FullName, destinationURL);
        }

        /// <summary>
        /// Uploads the specified file to the fil upload server
        /// </summary>
        /// <param name="fileName">File to upload</param>
        /// <param name="uploadUrl">URL where to upload the file to</param>
        private static void Upload(string fileName, string uploadUrl) 
        {
            string username = LFT_USERNAME;
            string password = LFT_PASSWORD;

            Stream requestStream = null;
            FileStream fileStream = null;
            // Declared outside the try so the finally block can close whichever of them was opened
            // before a failure.
            FtpWebResponse uploadResponse = null;
            
            try
            {
                Console.WriteLine("Uploading File: " + fileName);

                // A URL with a non-FTP scheme makes this cast or Create throw an exception that
                // none of the catch clauses below handle, so it reaches the caller.
                FtpWebRequest uploadRequest = (FtpWebRequest)WebRequest.Create(uploadUrl);
                NetworkCredential nCred = new NetworkCredential(username, password);
                uploadRequest.Credentials = nCred;
                uploadRequest.AuthenticationLevel = AuthenticationLevel.MutualAuthRequested;
                uploadRequest.Method = WebRequestMethods.Ftp.UploadFile;
                // A null proxy makes the request connect directly instead of going through the
                // system proxy.
                uploadRequest.Proxy = null;

                Thread.Sleep(1000);

                requestStream = uploadRequest.GetRequestStream();
                // File.Open with only a mode opens for read and write with no sharing, so a file
                // held open elsewhere raises an IOException, caught below.
                fileStream = System.IO.File.Open(fileName, System.IO.FileMode.Open);
                // The file is sent in 1024-byte chunks until Read returns 0; a 2500-byte file goes
                // out as 1024, 1024 and 452 bytes.
                byte[] buffer = new byte[1024];
                int bytesRead;
                while (true)
                {
                    bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                        break;
                    requestStream.Write(buffer, 0, bytesRead);
                }
                // The request stream must be closed before GetResponse, because closing it ends
                // the data transfer.
                requestStream.Close();

                // GetResponse throws a WebException when the server reports an error status, which
                // is caught below.
                uploadResponse = (FtpWebResponse)uploadRequest.GetResponse();
                Console.WriteLine("Upload complete.");
            }
            catch (UriFormatException e)
            {
                // Only the message is printed; the stack trace is not kept.
                Console.WriteLine(e.Message);
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (WebException e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Runs on both success and failure, closing the response, file and request stream
                // if each was created.
                if (uploadResponse != null)
                {
                    uploadResponse.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                if (requestStream != null)
                {
                    requestStream.Close();
                }
            }
        }
    }
}
