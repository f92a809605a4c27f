using System;
using System.IO;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Reads the ConnectionString.xml that the upgrade module's ConnectionWriter leaves two levels
    /// above the bin folder: the appliance version and id and the server endpoint of the agent
    /// that wrote it.
    /// </summary>
    public class ConnectionReader
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ConnectionReader)));

        public string ApplianceVersion { get; private set; }
        public string ApplianceID { get; private set; }
        public string ServerIP { get; private set; }
        public string Port { get; private set; }
        public string Protocol { get; private set; }
        public string Proxy { get; private set; }

        /// <summary>
        /// Reads the file; false when there is none. A file without a version reads as 0.0.0.0.
        /// </summary>
        public bool Read()
        {
            string location = GetLocation();
            if (location == null || !File.Exists(location))
            {
                if (Logger.IsDebugEnabled) { Logger.DebugFormat("ConnectionReader.Read: no connection string at {0}", location); }
                return false;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(location);
            XmlElement connection = doc.DocumentElement;
            if (connection == null || connection.Name != "Connection")
            {
                throw new Exception("ConnectionReader.Read: " + location + " holds no Connection element.");
            }

            this.ApplianceVersion = Text(connection, "ApplianceVersion");
            if (string.IsNullOrEmpty(this.ApplianceVersion))
            {
                this.ApplianceVersion = "0.0.0.0";
            }
            this.ApplianceID = Text(connection, "ApplianceID");
            this.ServerIP = Text(connection, "ServerIP");
            this.Port = Text(connection, "Port");
            this.Protocol = Text(connection, "Protocol");
            this.Proxy = Text(connection, "Proxy");

            if (Logger.IsInfoEnabled) { Logger.InfoFormat("ConnectionReader.Read: read connection string from {0}", location); }
            return true;
        }

        private static string Text(XmlElement parent, string name)
        {
            XmlElement element = parent[name];
            return element == null ? null : element.InnerText;
        }

        /// <summary>
        /// Two levels above the bin folder, where the writer puts it; null when the bin folder has
        /// fewer than two parents.
        /// </summary>
        private static string GetLocation()
        {
            DirectoryInfo bin = new DirectoryInfo(Utility.GetBinFolder());
            if (bin.Parent == null || bin.Parent.Parent == null)
            {
                return null;
            }
            return Path.Combine(bin.Parent.Parent.FullName, "ConnectionString.xml");
        }
    }
}
