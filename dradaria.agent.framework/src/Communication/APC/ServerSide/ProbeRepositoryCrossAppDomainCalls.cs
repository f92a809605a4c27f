/*
 * Lets code in another AppDomain reach the probe repository through .NET remoting, because the
 * class derives from MarshalByRefObject and callers get a proxy rather than a copy. Each working
 * method forwards its arguments unchanged to the shared
 * ProbeRepositoryContractLocalImplementation.Instance singleton and returns its result. The out
 * DownloadStatus parameters are filled by that singleton and sent back across the proxy, so this
 * class holds no state of its own.
 */
using System;
using dradaria.agent.framework.Communication.DataStructures;

namespace dradaria.agent.framework.Communication.APC.ServerSide
{
    public class ProbeRepositoryCrossAppDomainCalls : MarshalByRefObject
    {
        /// <summary>
        /// Returning null gives the remoted instance an infinite lease, so the remoting lifetime
        /// manager never discards it between calls from the other domain.
        /// </summary>
        override public Object InitializeLifetimeService()
        {
            return null;
        }

        public string GetServerMessage()
        {
            return ProbeRepositoryContractLocalImplementation.Instance.GetServerMessage();
        }

        public void Test()
        {
        }

        public bool DeleteRepositoryResource(FileDescription fileDescription)
        {
            return ProbeRepositoryContractLocalImplementation.Instance.DeleteRepositoryResource(fileDescription);
        }

        public byte[] GetRepositoryResourceDownloadInfo(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            return ProbeRepositoryContractLocalImplementation.Instance.GetRepositoryResourceDownloadInfo(fileDescription, offset, size, out probeDownloadStatus);
        }

        public byte[] GetRepositoryResourceDownloadInfoThirdPartySIS(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            return ProbeRepositoryContractLocalImplementation.Instance.GetRepositoryResourceDownloadInfoThirdPartySIS(fileDescription, offset, size, out probeDownloadStatus);
        }

        public byte[] GetNAgentResourceDownloadInfo(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            return ProbeRepositoryContractLocalImplementation.Instance.GetNAgentResourceDownloadInfo(fileDescription, offset, size, out probeDownloadStatus);
        }
    }
}
