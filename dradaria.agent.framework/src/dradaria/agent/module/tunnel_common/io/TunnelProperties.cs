using System.Net;

namespace dradaria.agent.module.tunnel_common.io
{
    /// <summary>
    /// The local half of a remote-control tunnel request: which task it belongs to and which host
    /// and port on this network the tunnel leads to.
    /// </summary>
    public class TunnelProperties
    {
        /// <summary>
        /// Proxy for the HTTPS tunnels; shared by every tunnel of the process.
        /// </summary>
        public static IWebProxy WebProxy;

        public string RemoteControlTaskId { get; set; }
        public string TargetHost { get; set; }
        public int TargetPort { get; set; }
        public string RemoteControlType { get; set; }
    }
}
