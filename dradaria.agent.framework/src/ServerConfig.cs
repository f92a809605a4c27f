using System;
using System.Collections.Generic;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Where the management server is and how to reach it, plus the session ids the server handed
    /// out. Kept in ..\config\ServerConfig.xml (&lt;ServerConfig&gt;&lt;ServerIP&gt;...). Setters
    /// only change the value in memory; callers call Save to write the file.
    /// </summary>
    [ConfigurationFile("ServerConfig.xml", @"..\config")]
    public class ServerConfig : ConfigurationFile
    {
        /// <summary>
        /// Path of the SOAP endpoint on the server.
        /// </summary>
        private const string ServicePath = "/dms/services/ServerMMS";

        private static readonly char[] BackupSeparators = new char[] { ',', ';', ' ' };

        private static readonly ServerConfig instance = new ServerConfig();

        private ServerConfig()
        {
            Load();
        }

        public static ServerConfig Instance
        {
            get { return instance; }
        }

        [ConfigurationItem] public string ServerIP { get; set; } = "127.0.0.1";

        /// <summary>
        /// Other servers to try when ServerIP cannot be reached, separated by commas.
        /// </summary>
        [ConfigurationItem] public string BackupServerIP { get; set; } = string.Empty;
        [ConfigurationItem] public int Port { get; set; } = 80;
        [ConfigurationItem] public string Protocol { get; set; } = "http";

        /// <summary>
        /// Proxy as host:port, empty for none.
        /// </summary>
        [ConfigurationItem] public string Proxy { get; set; } = string.Empty;
        [ConfigurationItem] public bool Compress { get; set; }

        /// <summary>
        /// Timeout of one server call in milliseconds.
        /// </summary>
        [ConfigurationItem] public int Timeout { get; set; } = 100000;

        /// <summary>
        /// When set, the server settings were given locally and must not be replaced.
        /// </summary>
        [ConfigurationItem] public bool ReadOnly { get; set; }

        [ConfigurationItem] public int AgentSessionId { get; set; }
        [ConfigurationItem] public int AssetDiscoSessionId { get; set; }
        [ConfigurationItem] public int InterDiscoSessionId { get; set; }

        /// <summary>
        /// URL of the server's SOAP endpoint, e.g. http://127.0.0.1:80/dms/services/ServerMMS.
        /// </summary>
        public string GetServerUri()
        {
            return BuildUri(this.ServerIP);
        }

        /// <summary>
        /// URLs of the SOAP endpoint on every backup server, in the configured order.
        /// </summary>
        public string[] GetBackupServerUri()
        {
            List<string> uris = new List<string>();
            foreach (string host in this.GetBackupHosts())
            {
                uris.Add(BuildUri(host));
            }
            return uris.ToArray();
        }

        /// <summary>
        /// Makes the given backup server the main one; the previous main server takes its place in
        /// the backup list. The change is saved.
        /// </summary>
        public void MakeDefaultServerIP(string host)
        {
            if (string.IsNullOrEmpty(host) || string.Equals(host, this.ServerIP, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            List<string> backups = this.GetBackupHosts();
            int index = backups.FindIndex(b => string.Equals(b, host, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                backups[index] = this.ServerIP;
            }
            else
            {
                backups.Insert(0, this.ServerIP);
            }
            this.ServerIP = host;
            this.BackupServerIP = string.Join(",", backups.ToArray());
            Save();
        }

        private List<string> GetBackupHosts()
        {
            List<string> hosts = new List<string>();
            if (!string.IsNullOrEmpty(this.BackupServerIP))
            {
                foreach (string host in this.BackupServerIP.Split(BackupSeparators, StringSplitOptions.RemoveEmptyEntries))
                {
                    hosts.Add(host.Trim());
                }
            }
            return hosts;
        }

        private string BuildUri(string host)
        {
            return string.Format("{0}://{1}:{2}{3}", this.Protocol, host, this.Port, ServicePath);
        }
    }
}
