namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Logging options passed to the native remote execution calls (RemoteServiceInterface.dll).
    /// </summary>
    public enum QiTunnelLogOptions
    {
        /// <summary>
        /// Every log option bit set.
        /// </summary>
        tunnelAllLog = -1
    }
}
