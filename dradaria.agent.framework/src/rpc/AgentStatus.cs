namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Status of the agent as seen by the StatusMachine: the result of the last server call, the
    /// life cycle of the service, and the state of the connection.
    /// </summary>
    public enum AgentStatus
    {
        Startup,
        AGENT_STARTED,
        CONNECTED,
        Normal,
        /// <summary>
        /// Registered with the server and holding a session: the same state as Normal.
        /// </summary>
        Registered = Normal,
        /// <summary>
        /// Normal again after a re-hello; treated the same as Normal.
        /// </summary>
        Normal2,
        InvalidSession,
        InvalidAppliance,
        Conflict,
        ServerBusy,
        ServerUpgrading,
        NetworkError,
        WaitingNetwork,
        SyncFailure,
        Upgrade,
        DORMANT,
        QUIESCENCE_DRAIN_COMPLETE,
        Stopping,
        Stop,
        Shutdown
    }
}
