/*
 * Serves repository files to callers one block at a time, by offset and size, from a single shared
 * instance. ServeRepositoryResource first checks the local copy with FileDescription.IsValid and
 * returns a block from it when it passes. Otherwise it looks the resource up in the requests map,
 * starts one SIS or third-party SIS download the first time, and reports that download's status on
 * later calls. GetNAgentResourceDownloadInfo does the same for agent installers against
 * NAgentCache, passing a request on at most once per interval. Both maps are read and written only
 * under requestsLock.
 */
using System;
using System.Collections.Generic;
using System.IO;

using dradaria.agent.framework.cache;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.Communication.SIS;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Communication.APC.ServerSide
{
    /// <summary>
    /// Probe side of the probe repository contract. Serves repository resources block by block;
    /// a resource the repository lacks is queued on the SIS client (or, for agent installers, the
    /// agent cache), and the caller is told it is queued or downloading until it is there.
    /// </summary>
    public class ProbeRepositoryContractLocalImplementation
    {
        /// <summary>
        /// An agent installer request is passed on to the agent cache again after this long.
        /// </summary>
        private static readonly TimeSpan AGENT_REQUEST_INTERVAL = new TimeSpan(0, 15, 0);

        /// <summary>
        /// Built once when the type is first used; with the private constructor, every caller
        /// shares the same request maps.
        /// </summary>
        private static readonly ProbeRepositoryContractLocalImplementation instance = new ProbeRepositoryContractLocalImplementation();

        private readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ProbeRepositoryContractLocalImplementation)), null, null);
        /// <summary>
        /// Guards both requests and agentRequests; every read and write of either map happens
        /// inside it.
        /// </summary>
        private readonly object requestsLock = new object();
        /// <summary>
        /// The SIS downloads started for callers, by resource path, until their outcome is told.
        /// </summary>
        private readonly Dictionary<string, DownloadStatusInfo> requests = new Dictionary<string, DownloadStatusInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Installer version to the time it was last handed to the agent cache, compared
        /// case-insensitively; it holds back repeated hand-offs.
        /// </summary>
        private readonly Dictionary<string, DateTime> agentRequests = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private ProbeRepositoryContractLocalImplementation() { }

        public static ProbeRepositoryContractLocalImplementation Instance
        {
            get { return instance; }
        }

        public string GetServerMessage()
        {
            return string.Format("Probe repository on {0}, version {1}, serving {2}", Environment.MachineName, Utility.GetAssemblyVersion(), Utility.GetRepositoryFolder());
        }

        /// <summary>
        /// Deletes the local copy of the resource. Returns false when it cannot be deleted.
        /// </summary>
        public bool DeleteRepositoryResource(FileDescription fileDescription)
        {
            string path = fileDescription.LocalPath;
            // Any exception from the delete or from the usage update yields false. A file that is
            // already gone still counts as deleted and returns true.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // Only paths under the repository folder are tracked in the usage list, which is
                // keyed by the sanitized path.
                if (IsInRepository(path))
                {
                    ProbeRepositoryUsage.Instance.RemoveItem(Utility.SanitizePath(path));
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("Deleted repository resource {0}", path);
                }
                return true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Failed to delete repository resource {0}: {1}", path, e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Differs from the third-party variant only in the flag that picks the SIS client used
        /// when a download must be started.
        /// </summary>
        public byte[] GetRepositoryResourceDownloadInfo(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            return ServeRepositoryResource(fileDescription, offset, size, false, out probeDownloadStatus);
        }

        public byte[] GetRepositoryResourceDownloadInfoThirdPartySIS(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            return ServeRepositoryResource(fileDescription, offset, size, true, out probeDownloadStatus);
        }

        /// <summary>
        /// Serves the agent installer from the agent cache; an installer not cached yet is handed
        /// to the agent cache to download.
        /// </summary>
        public byte[] GetNAgentResourceDownloadInfo(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            // fileDescription is passed by ref, so whatever the conversion leaves in it is what
            // the cache check and the download request below receive.
            NAgentVersion version = NAgentCache.Instance.ConvertFileDescriptorToNAgentVersion(ref fileDescription);
            if (version == null)
            {
                probeDownloadStatus = DownloadStatus.Failed;
                return null;
            }
            if (NAgentCache.Instance.IsAgentCached(ref fileDescription, true))
            {
                probeDownloadStatus = DownloadStatus.Completed;
                // Completed is sent with every block; the caller pages through the installer by
                // raising offset.
                return ReadBlock(NAgentCache.Instance.GetCachedAgentPath(ref version), offset, size);
            }
            lock (requestsLock)
            {
                DateTime requested;
                // Example: a first request at 10:00 records 10:00 and starts the download;
                // requests at 10:05 and 10:14 only report Downloading; one at 10:16 passes it on
                // again. The comparison is strict, so exactly 15 minutes later does not.
                if (!agentRequests.TryGetValue(version.Version, out requested) || DateTime.Now - requested > AGENT_REQUEST_INTERVAL)
                {
                    agentRequests[version.Version] = DateTime.Now;
                    NAgentCache.Instance.InitWithParamAsync(fileDescription);
                }
            }
            // Reported whether or not a hand-off was made on this call; no bytes are returned
            // until the installer is cached.
            probeDownloadStatus = DownloadStatus.Downloading;
            return null;
        }

        private byte[] ServeRepositoryResource(FileDescription fileDescription, int offset, int size, bool thirdParty, out DownloadStatus probeDownloadStatus)
        {
            string path = fileDescription.LocalPath;
            // The whole check-then-start sequence runs under the lock, so two callers asking for
            // the same missing resource start only one download.
            lock (requestsLock)
            {
                DownloadStatusInfo request;
                requests.TryGetValue(fileDescription.ResourcePath, out request);

                // A valid local file wins whatever the tracked request says, and any tracked
                // request is dropped.
                if (fileDescription.IsValid)
                {
                    requests.Remove(fileDescription.ResourcePath);
                    probeDownloadStatus = DownloadStatus.Completed;
                    // Usage is refreshed only for the first block, so a file read in many blocks
                    // is counted once per transfer.
                    if (offset == 0 && IsInRepository(path))
                    {
                        ProbeRepositoryUsage.Instance.UpdateItem(Utility.SanitizePath(path));
                    }
                    return ReadBlock(path, offset, size);
                }

                if (request != null && (request.DownloadStatus == DownloadStatus.Completed || request.DownloadStatus == DownloadStatus.Failed))
                {
                    // The download ended without a valid file; the next request starts over.
                    requests.Remove(fileDescription.ResourcePath);
                    probeDownloadStatus = DownloadStatus.Failed;
                    return null;
                }

                if (request == null)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Repository lacks {0}; queuing it for download", fileDescription.ResourcePath);
                    }
                    // The returned DownloadStatusInfo is kept and its status, updated by the
                    // download thread, is reported on later calls.
                    request = thirdParty ? ThirdPartySISClient.Instance.Download(fileDescription, null) : SISClient.Instance.Download(fileDescription, null);
                    requests[fileDescription.ResourcePath] = request;
                }

                // A Failed status drops the entry at once, so the next call starts a new download.
                probeDownloadStatus = request.DownloadStatus;
                if (probeDownloadStatus == DownloadStatus.Failed)
                {
                    requests.Remove(fileDescription.ResourcePath);
                }
                return null;
            }
        }

        private static bool IsInRepository(string path)
        {
            // Compares the full paths as case-insensitive prefixes; for example,
            // C:\repo\GenericFiles\a.zip is in the repository C:\repo.
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath(Utility.GetRepositoryFolder()), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Up to size bytes of the file from offset; an empty block past the end.
        /// </summary>
        private static byte[] ReadBlock(string path, int offset, int size)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // An offset at or past the end gives an empty array, not null; null is kept for
                // "no data available".
                if (offset >= input.Length)
                {
                    return new byte[0];
                }
                input.Seek(offset, SeekOrigin.Begin);
                // Example: for a 1000-byte file, offset 900 and size 256 give a 100-byte block.
                byte[] block = new byte[Math.Min((long)size, input.Length - offset)];
                int read = 0;
                // Read may return fewer bytes than asked, so it loops. It stops early on 0, which
                // can happen because FileShare.ReadWrite lets the file be changed while it is
                // read.
                while (read < block.Length)
                {
                    int count = input.Read(block, read, block.Length - read);
                    if (count == 0)
                    {
                        break;
                    }
                    read += count;
                }
                if (read < block.Length)
                {
                    // Trimmed to the bytes actually read, so the caller never gets trailing zeros.
                    Array.Resize(ref block, read);
                }
                return block;
            }
        }
    }
}
