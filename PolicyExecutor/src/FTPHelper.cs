using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace PolicyExecutor
{
    /// <summary>
    /// Plain data holder for a Windows service entry.
    /// </summary>
    public class Service
    {
        public Service()
        {
        }
        public string SystemName { get; set; }
        public string DisplayName { get; set; }
        public string StartMode { get; set; }
        public string State { get; set; }
        public string PathName { get; set; }
    }
    public class FTPHelper
    {


        /// <summary>
        /// Returns the raw LIST lines for the directory holding remoteFile; entries are not parsed
        /// and the file name is not used to filter.
        /// </summary>
        public static string[] DirectoryResults(string host, string remoteFile, string username, string password)
        {
            //Check for the existence of a protocol and insert ftp if it is not there.
            List<string> FileResults = new List<string>();
            if (-1 == host.IndexOf("://"))
            {
                host = "ftp://" + host;
            }

            //
            //Get the directory to search in...
            string strDirectory = System.IO.Path.GetDirectoryName(remoteFile);

            //Create the URI address
            string targetAddress = string.Format(@"{0}/{1}", host, strDirectory);
            FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(targetAddress));

            //Set the properties
            reqFTP.UseBinary = true;

            // set user name and password
            reqFTP.Credentials = new NetworkCredential(username, password);

            //Set the Method
            reqFTP.Method = "LIST";

            // Make the request
            using (WebResponse response = reqFTP.GetResponse())
            // read the response from the server
            using (StreamReader ftpstream = new StreamReader(response.GetResponseStream()))
            {

            //Get the targetfile relative to the current path.
            string strTargetFileName = Path.GetFileName(remoteFile);


            string line = ftpstream.ReadLine();
            while (line != null)
            {
                FileResults.Add(line);
                line = ftpstream.ReadLine();
            }
            }
            return FileResults.ToArray();
        }


        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }


        /// <summary>
        /// True when the NLST listing of the file's directory has its name, compared
        /// case-insensitively.
        /// </summary>
        public static bool DoesFileExist(string host, string remoteFile, string username, string password)
        {
            //Check for the existence of a protocol and insert ftp if it is not there.
            if (-1 == host.IndexOf("://"))
            {
                host = "ftp://" + host;
            }

            //
            //Get the directory to search in...
            string strDirectory = System.IO.Path.GetDirectoryName(remoteFile);

            //Create the URI address
            string targetAddress = string.Format(@"{0}/{1}", host, strDirectory);
            FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(targetAddress));

            //Set the properties
            reqFTP.UseBinary = true;

            // set user name and password
            reqFTP.Credentials = new NetworkCredential(username, password);

            // NLST returns bare names, which allows a direct name comparison.
            reqFTP.Method = "NLST";

            // Make the request
            using (WebResponse response = reqFTP.GetResponse())
            // read the response from the server
            using (StreamReader ftpstream = new StreamReader(response.GetResponseStream()))
            {

            //Get the targetfile relative to the current path.
            string strTargetFileName = Path.GetFileName(remoteFile);


            string line = ftpstream.ReadLine();
            while (line != null)
            {
                //see if were looking for.
                if (line.Equals(strTargetFileName, StringComparison.OrdinalIgnoreCase))
                {
                    //we found the file....
                    return true;
                }
                line = ftpstream.ReadLine();
            }
            }
            return false;

        }

        public static void UploadFile(string host, string remoteFile, string localFilePath, string username, string password)
        {
            //Check for the existence of a protocol and insert ftp if it is not there.
            if (-1 == host.IndexOf("://"))
            {
                host = "ftp://" + host;
            }

            //Create the URI address
            string targetAddress = string.Format(@"{0}/{1}", host, remoteFile);
            FileInfo fileInfo = new FileInfo(localFilePath);
            FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(targetAddress));

            // set user name and password
            reqFTP.Credentials = new NetworkCredential(username, password);
            //Set the Method
            reqFTP.Method = "STOR";
            reqFTP.UseBinary = true;

            // Declaring the length lets the server know the full size before the upload stream
            // opens.
            reqFTP.ContentLength = fileInfo.Length;
            int buffLength = 2048;

            // buffer for readwrite operation
            byte[] buff = new byte[buffLength];
            int contentLen;

            // opened the file to be sent
            using (FileStream fs = fileInfo.OpenRead())
            // get request stream and write into it the file content
            using (Stream strm = reqFTP.GetRequestStream())
            {
                // till Stream content ends
                do
                {
                    // Read from the file stream 2kb at a time
                    contentLen = fs.Read(buff, 0, buffLength);
                    // Read returns 0 only at end of file, which ends the upload.
                    if (contentLen == 0) break;
                    // Write Content from the file stream to the FTP Upload Stream
                    strm.Write(buff, 0, contentLen);
                } while (true);
            }
        }


        /// <summary>
        /// Returns an empty string on success or the exception message on failure; it does not
        /// throw.
        /// </summary>
        public static string DownloadFile(string host, string remoteFile, string localFilePath, string username, string password)
        {
            try
            {
                //Check for the existence of a protocol and insert ftp if it is not there.
                if (-1 == host.IndexOf("://"))
                {
                    host = "ftp://" + host;
                }

                //Create the URI address
                string targetAddress = string.Format(@"{0}/{1}", host, remoteFile);
                FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(targetAddress));

                // set user name and password
                reqFTP.Credentials = new NetworkCredential(username, password);
                //Set the Method
                reqFTP.Method = "RETR";

                // Make the request
                using (FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse())
                using (Stream ftpStream = response.GetResponseStream())
                using (Stream fileStream = File.Create(localFilePath))
                {
                    CopyStream(ftpStream, fileStream);
                }

                return string.Empty;
            }
            catch (System.Exception e)
            {
                return e.Message;
            }

        }



    }
}
