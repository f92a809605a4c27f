using System;

namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
    /// One answer of a probe to a block request: the bytes at the requested offset, if the probe
    /// has the resource, and the state of the resource on the probe.
    /// </summary>
    [Serializable]
    public struct RepositoryResourceDownloadInfo
    {
        public byte[] Block;
        public DownloadStatus Status;
    }
}
