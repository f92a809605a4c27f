namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Names the server session (and the kind of call) a proxy request belongs to. ScanTask,
    /// AssestDisco and InterfaceDisco each have their own session id.
    /// </summary>
    public enum ServerProxyType
    {
        ScanTask,
        AssestDisco,
        InterfaceDisco,
        GetConfig,
        SubmitLog,
        PostLog,
        SOAP
    }
}
