namespace dradaria.agent.framework.Communication
{
    /// <summary>
    /// Result of asking the probes for the agent installer.
    /// </summary>
    public enum AgentResourceStatus
    {
        Downloaded,
        NoAgent,
        NoProbe
    }
}
