namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Raised by the StatusMachine when a new session id has been obtained for the session named by
    /// ProxyType.
    /// </summary>
    public delegate void NewSessionIdReceivedEventHandler(object sender, ServerProxyType ProxyType);
}
