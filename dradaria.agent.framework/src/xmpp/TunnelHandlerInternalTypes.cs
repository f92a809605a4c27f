/*
 * Delegate types for tunnel and XMPP handling. Two take tunnel properties, two take a message
 * string, and one takes an appliance id and a session id.
 */
using dradaria.agent.module.tunnel_common.io;

namespace dradaria.agent.framework.xmpp
{
    public delegate void ShutDownTunnels(TunnelProperties tunnelProperties);

    public delegate void DelegateFroTunnelParametersInfo(TunnelProperties tunnelProperties);

    public delegate void SubmitUIMessage(string message);

    public delegate void SubmitAgentMessageToDms(string message);

    /// <summary>
    /// The ids arrive as plain ints, applianceID first, so swapped arguments still compile.
    /// </summary>
    public delegate void NewSessionIdReceivedOverXMPPEventHandler(int applianceID, int sessionID);
}
