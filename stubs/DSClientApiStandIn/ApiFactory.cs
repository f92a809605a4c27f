// Stand-in for the DS-Client backup API: logs on to the DS-Client of this machine. The DS-Client
// is described by a data file:
//   <folder>/DSClient.xml, where <folder> is the DSCLIENT_STANDIN_DIR environment variable, or
//   DSClientApiStandIn under the temp folder when it is not set.
//   <DSClient port="4404" user="..." password="...">
//     <BackupSet id="1" name="..." computer="..." dataType="FileSystem" lastBackup="1700000000"/>
//   </DSClient>
// dataType is an EBackupDataType name without its "EBackupDataType__" prefix; lastBackup is the
// start of the last backup in seconds since 1970-01-01 UTC (absent: never backed up).
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace AsigraDSClientApi
{
    public static class ApiFactory
    {
        public static ApiConnection CreateConnection(string uri, string version, string user, string password)
        {
            return CreateConnection(uri, version, user, password, 0);
        }

        /// <summary>
        /// uri is https://host:port/api with a host of this machine and the DS-Client's port.
        /// </summary>
        public static ApiConnection CreateConnection(string uri, string version, string user, string password, int timeout)
        {
            string folder = Environment.GetEnvironmentVariable("DSCLIENT_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "DSClientApiStandIn");
            }
            XmlDocument data = new XmlDocument();
            data.XmlResolver = null;
            data.Load(Path.Combine(folder, "DSClient.xml"));

            Uri address = new Uri(uri);
            if (address.Scheme != "https" || address.AbsolutePath != "/api" || !IsThisMachine(address.Host)
                || address.Port.ToString() != data.DocumentElement.GetAttribute("port"))
            {
                throw new WebException("No DS-Client listens at " + uri);
            }
            if (user != data.DocumentElement.GetAttribute("user") || password != data.DocumentElement.GetAttribute("password"))
            {
                throw new UnauthorizedAccessException("Logon failure: unknown user name or bad password.");
            }
            return new ApiConnection(data);
        }

        private static bool IsThisMachine(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress address;
            return IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address);
        }
    }
}
