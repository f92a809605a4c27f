using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// Client of the management engine's local agent watchdog service: the agent registers with
    /// its id and then sends heartbeats, so the engine notices when the agent stops.
    /// </summary>
    [WebServiceBinding(Name = "AgentWatchdogLocalSoapBinding", Namespace = AgentWatchdogLocalService.ServiceNamespace)]
    public class AgentWatchdogLocalService : SoapHttpClientProtocol
    {
        public const string ServiceNamespace = "http://www.vendor.example/platform/client/AgentWatchdogLocal/2004/01";

        /// <summary>
        /// Registers the agent; returns the engine status (0 for success), the first sequence
        /// number of the heartbeats and the heartbeat interval in seconds.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "#AgentWatchdogRegister", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Status")]
        public uint AgentWatchdogRegister([XmlElement(DataType = "base64Binary")] byte[] AgentID, out uint SessionSequenceNumber, out ushort AgentHeartbeatTime)
        {
            object[] results = this.Invoke("AgentWatchdogRegister", new object[] { AgentID });
            SessionSequenceNumber = (uint)results[1];
            AgentHeartbeatTime = (ushort)results[2];
            return (uint)results[0];
        }

        /// <summary>
        /// One heartbeat with the next sequence number; returns the engine status.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "#AgentWatchdogHeartbeat", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Status")]
        public uint AgentWatchdogHeartbeat([XmlElement(DataType = "base64Binary")] byte[] AgentID, uint SessionSequenceNumber)
        {
            object[] results = this.Invoke("AgentWatchdogHeartbeat", new object[] { AgentID, SessionSequenceNumber });
            return (uint)results[0];
        }
    }
}
