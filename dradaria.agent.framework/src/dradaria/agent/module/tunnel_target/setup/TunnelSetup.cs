using System;
using System.Net;
using System.Security;
using System.Xml;
using dradaria.agent.module.tunnel_common.io;
using dradaria.agent.module.tunnel_common.util;
using dradaria.agent.module.tunnel_target.https;
using dradaria.agent.module.tunnel_target.udp;

namespace dradaria.agent.module.tunnel_target.setup
{
    /// <summary>
    /// Sets up the two tunnels of one remote-control task. Message tells the UI where this agent
    /// can be reached over UDP; processMessage reads the UI's answer and starts a UDP tunnel to the
    /// UI's endpoint and an HTTPS tunnel through the server relay, both leading to the target.
    /// The UI passes its details as &lt;parameter&gt;&lt;name/&gt;&lt;value/&gt; pairs:
    /// "udpendpoint" (host:port) and "httpsrelay" (URL).
    /// </summary>
    public class TunnelSetup
    {
        private static readonly TunnelLogger Logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(TunnelSetup)));

        private readonly TargetUdpImpl targetUdp = new TargetUdpImpl();
        private readonly TargetHttpsImpl targetHttps = new TargetHttpsImpl();

        public TargetUdpImpl TargetUDP
        {
            get { return targetUdp; }
        }

        public TargetHttpsImpl TargetHttps
        {
            get { return targetHttps; }
        }

        /// <summary>
        /// The agent's UDP endpoints for the UI: the local one and, when the STUN server answers,
        /// the public one, plus the server the HTTPS relay runs on.
        /// </summary>
        public string Message(string stunEndpoint, string serverIP)
        {
            IPEndPoint local = targetUdp.Bind();
            IPEndPoint published = targetUdp.DiscoverPublicEndpoint(stunEndpoint);
            string message = "<tunnel><udp-local>" + Dns.GetHostName() + ":" + local.Port + "</udp-local>";
            if (published != null)
            {
                message += "<udp-public>" + published + "</udp-public>";
            }
            return message + "<https-server>" + SecurityElement.Escape(serverIP) + "</https-server></tunnel>";
        }

        /// <summary>
        /// Starts the tunnels the UI's message asks for. Throws when neither can be started.
        /// </summary>
        public void processMessage(string messageToAgent, TunnelProperties tunnelProperties)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(messageToAgent);
            string udpEndpoint = GetParameter(document, "udpendpoint");
            string httpsRelay = GetParameter(document, "httpsrelay");

            Exception failure = null;
            bool anyStarted = false;
            if (!string.IsNullOrEmpty(udpEndpoint))
            {
                try
                {
                    string[] parts = udpEndpoint.Split(':');
                    IPAddress address = Dns.GetHostAddresses(parts[0])[0];
                    targetUdp.Start(new IPEndPoint(address, int.Parse(parts[1])), tunnelProperties.TargetHost, tunnelProperties.TargetPort);
                    anyStarted = true;
                }
                catch (Exception e)
                {
                    Logger.Warn("UDP tunnel for task " + tunnelProperties.RemoteControlTaskId + " not started: " + e.Message);
                    failure = e;
                }
            }
            if (!string.IsNullOrEmpty(httpsRelay))
            {
                try
                {
                    targetHttps.Start(httpsRelay, TunnelProperties.WebProxy, tunnelProperties.TargetHost, tunnelProperties.TargetPort);
                    anyStarted = true;
                }
                catch (Exception e)
                {
                    Logger.Warn("HTTPS tunnel for task " + tunnelProperties.RemoteControlTaskId + " not started: " + e.Message);
                    failure = e;
                }
            }
            if (!anyStarted)
            {
                throw new InvalidOperationException("No tunnel could be started for task " + tunnelProperties.RemoteControlTaskId, failure);
            }
        }

        public void stopUDPTunnel()
        {
            targetUdp.Stop();
        }

        public void stopHTTPunnel()
        {
            targetHttps.Stop();
        }

        private static string GetParameter(XmlDocument document, string name)
        {
            foreach (XmlNode parameter in document.SelectNodes("//parameters/parameter"))
            {
                XmlNode parameterName = parameter.SelectSingleNode("name");
                XmlNode parameterValue = parameter.SelectSingleNode("value");
                if (parameterName != null && parameterValue != null && parameterName.InnerText.Trim() == name)
                {
                    return parameterValue.InnerText.Trim();
                }
            }
            return null;
        }
    }
}
