/*
 * Session information kinds, numbered implicitly from 0 in declaration order. The values are
 * passed to the native call, so the order has to match the native enumeration and must not be
 * rearranged.
 */
namespace PolicyExecutor
{
    /// <summary>
    /// Kinds of session information WTSQuerySessionInformation returns (wtsapi32).
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType
    }
}
