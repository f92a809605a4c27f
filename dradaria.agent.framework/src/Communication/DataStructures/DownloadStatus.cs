namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
    /// State of a queued SIS download.
    /// </summary>
    public enum DownloadStatus
    {
        Unknown,
        Queued,
        Downloading,
        Completed,
        Failed
    }
}
