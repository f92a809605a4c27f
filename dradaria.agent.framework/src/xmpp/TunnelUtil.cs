/*
 * Holds the state of one tunnel session: a TunnelSetup, its TunnelProperties, a remote control
 * task ID, and message strings for the agent and for the UI. All of these are plain get/set
 * properties with no checks. The two status methods read the setup's UDP and HTTPS targets, so
 * TunnelSetup must be assigned before either method is called.
 */
using dradaria.agent.module.tunnel_common.io;
using dradaria.agent.module.tunnel_target.setup;

namespace dradaria.agent.framework.xmpp
{
    public class TunnelUtil
    {
        TunnelSetup udpHttpTunnelSetup;
        string messageToAgent;
        string messageToUI;
        TunnelProperties tunnelProperties;
        string remoteControlTaskID;
        public TunnelProperties TunnelProperties
        {
            get
            {
                return tunnelProperties;
            }
            set
            {
                tunnelProperties = value;
            }
        }

        public string RemoteControlTaskID
        {
            get
            {
                return remoteControlTaskID;
            }
            set
            {
                remoteControlTaskID = value;
            }
        }

        /// <summary>
        /// Reads and writes the messageToUI field, even though its name differs from the field's.
        /// </summary>
        public string MessageForUI
        {
            get
            {
                return messageToUI;
            }
            set
            {
                messageToUI = value;
            }
        }

        public string MessageToAgent
        {
            get
            {
                return messageToAgent;
            }
            set
            {
                messageToAgent = value;
            }
        }

        public TunnelSetup TunnelSetup
        {
            get
            {
                return udpHttpTunnelSetup;
            }
            set
            {
                udpHttpTunnelSetup = value;
            }
        }

        /// <summary>
        /// Throws NullReferenceException if TunnelSetup or its TargetUDP is null.
        /// </summary>
        public bool isUDPActive()
        {
            return udpHttpTunnelSetup.TargetUDP.isStarted();
        }

        public bool isHTTPActive()
        {
            // Casts TargetHttps to the concrete TargetHttpsImpl to call isStarted. Any other
            // implementation throws InvalidCastException.
            return ((dradaria.agent.module.tunnel_target.https.TargetHttpsImpl)udpHttpTunnelSetup.TargetHttps).isStarted();
        }
    }
}
