/*
 * Writes a ConnectionString.xml file holding one Connection element whose children copy appliance
 * and server settings from the ApplianceConfig and ServerConfig singletons. The constructor
 * creates or overwrites the file as soon as the object is built. Write fills it, closes it and
 * then logs the path, so each instance can write only once.
 */
namespace dradaria.agent.module.upgrade
{
    using System.IO;
    using System.Xml;
    using dradaria.agent.framework;
    using dradaria.agent.framework.util;

    internal class ConnectionWriter
    {
        private AgentLog _logger;
        private XmlTextWriter _writer;

        public ConnectionWriter(AgentLog logger)
        {
            _logger = logger;
            // A null encoding makes XmlTextWriter write UTF-8.
            _writer = new XmlTextWriter(this.GetLocation(), null);
        }

        public void Write()
        {
            _writer.WriteStartDocument();
            this.WriteConnection();
            // WriteEndDocument closes the still-open Connection element, which is why
            // WriteConnection never ends it.
            _writer.WriteEndDocument();
            // Close runs before logging, so the file is complete on disk when the message appears;
            // any later Write call fails on the closed writer.
            _writer.Close();


            _logger.InfoFormat("ConnectionWriter.Writer: Wrote connection string to {0}", GetLocation());
        }

        private void WriteConnection()
        {
            _writer.WriteStartElement("Connection");

            _writer.WriteStartElement("ApplianceVersion", "");
            _writer.WriteString(this.GetApplianceVersion());
            _writer.WriteEndElement();

            _writer.WriteStartElement("ApplianceID", "");
            _writer.WriteString(this.GetApplianceID());
            _writer.WriteEndElement();

            _writer.WriteStartElement("ServerIP", "");
            _writer.WriteString(this.GetServerIP());
            _writer.WriteEndElement();

            _writer.WriteStartElement("Port", "");
            _writer.WriteString(this.GetPort());
            _writer.WriteEndElement();

            _writer.WriteStartElement("Protocol", "");
            _writer.WriteString(this.GetProtocol());
            _writer.WriteEndElement();

            // The Proxy element is always written, and stays empty when no proxy is set.
            _writer.WriteStartElement("Proxy", "");
            if (this.IsProxy())
            {
                _writer.WriteString(this.GetProxy());
            }
            _writer.WriteEndElement();


        }

        /// <summary>
        /// Goes two levels above the bin folder; for example bin at /a/b/bin gives
        /// /a/ConnectionString.xml. A bin folder too close to the root makes a Parent null and
        /// throws.
        /// </summary>
        private string GetLocation()
        {
            var di = new DirectoryInfo(Utility.GetBinFolder());
            var parentdi = di.Parent;
            return Path.Combine(parentdi.Parent.FullName, "ConnectionString.xml");
        }

        private string GetApplianceVersion()
        {
			return ApplianceConfig.Instance.ApplianceVersion;
        }

        private string GetApplianceID()
        {
			return ApplianceConfig.Instance.ApplianceID.ToString();
        }

        private string GetServerIP()
        {
            return ServerConfig.Instance.ServerIP;
        }

        private string GetPort()
        {
            return ServerConfig.Instance.Port.ToString();
        }

        private string GetProtocol()
        {
            return ServerConfig.Instance.Protocol;
        }

        private bool IsProxy()
        {
            // Only null counts as no proxy; an empty string is still written as text.
            if (ServerConfig.Instance.Proxy != null)
            {
                return true;
            }
            return false;
        }

        private string GetProxy()
        {
            return ServerConfig.Instance.Proxy;
        }
    }
}
