namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Flags passed to RunRemoteCmd of the native remote execution library (RemoteServiceInterface.dll).
    /// </summary>
    [System.Flags]
    public enum QiTunnelFlagOptions : uint
    {
        /// <summary>
        /// The remote directories given are absolute paths.
        /// </summary>
        tunnelFlagAbsolutePath = 1
    }
}
