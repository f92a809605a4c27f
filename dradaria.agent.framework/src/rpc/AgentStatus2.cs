namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Status of the asset discovery and interface discovery sessions, kept apart from the main
    /// AgentStatus of the scan task session.
    /// </summary>
    public enum AgentStatus2
    {
        Normal,
        InvalidAssetSession,
        InvalidInterfaceSession,
        InvalidAssetSessionAndInvalidInterfaceSession,
        InvalidAssetAppliance,
        InvalidInterfaceAppliance
    }
}
