// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.PathType), absent in Mono.
namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// What the path of a query names. Only logs are served.
    /// </summary>
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }
}
