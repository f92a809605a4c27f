using System;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Thrown when a server call is attempted while the asset discovery or interface discovery
    /// session is invalid. Status2 tells which one.
    /// </summary>
    [Serializable]
    public class InvalidAssetDiscoveryOrInterfaceDiscoverySessionException : Exception
    {
        private AgentStatus2 status2;

        public InvalidAssetDiscoveryOrInterfaceDiscoverySessionException(AgentStatus2 status2)
            : base("The discovery session is invalid: " + status2)
        {
            this.status2 = status2;
        }

        public AgentStatus2 Status2
        {
            get { return this.status2; }
        }
    }
}
