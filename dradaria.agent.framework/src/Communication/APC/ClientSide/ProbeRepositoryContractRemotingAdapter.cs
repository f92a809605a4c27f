using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Communication.APC.ClientSide
{
    /// <summary>
    /// Agent side of the probe repository contract: tests probes and fetches resources from them
    /// block by block over an authenticated remoting channel. Calls are serialized, because every
    /// call carries the key of the probe it goes to on the one client channel.
    /// </summary>
    public class ProbeRepositoryContractRemotingAdapter
    {
        /// <summary>
        /// Name the probe publishes ProbeRepositoryServerCalls under.
        /// </summary>
        public const string OBJECT_NAME = "ProbeRepository";

        private const int BLOCK_SIZE = 512 * 1024;
        private const int CHANNEL_TIMEOUT_MS = 60 * 1000;
        /// <summary>
        /// How often the probe is asked again while it fetches the resource itself.
        /// </summary>
        private const int PROBE_POLL_INTERVAL_MS = 5 * 1000;

        private static readonly ProbeRepositoryContractRemotingAdapter instance = new ProbeRepositoryContractRemotingAdapter();

        private readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ProbeRepositoryContractRemotingAdapter)), null, null);
        private readonly ProbeRepositoryClientCalls calls = new ProbeRepositoryClientCalls();
        private readonly Dictionary<int, string> channelKeys = new Dictionary<int, string>();
        private readonly object channelLock = new object();

        private ProbeRepositoryContractRemotingAdapter() { }

        public static ProbeRepositoryContractRemotingAdapter Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Calls the probe's Test method. Returns false when the probe does not answer or rejects
        /// the key; elapsed is the round trip either way.
        /// </summary>
        public bool TestProbe(ProbeRepositoryEndpoint endpoint, out TimeSpan elapsed)
        {
            Stopwatch watch = Stopwatch.StartNew();
            if (endpoint == null)
            {
                elapsed = watch.Elapsed;
                return false;
            }
            try
            {
                lock (channelLock)
                {
                    OpenChannel(endpoint);
                    calls.Test(endpoint.Host, endpoint.Port, OBJECT_NAME);
                }
                elapsed = watch.Elapsed;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Probe {0} answered in {1} ms", endpoint, elapsed.TotalMilliseconds);
                }
                return true;
            }
            catch (Exception e)
            {
                elapsed = watch.Elapsed;
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("Probe {0} did not answer: {1}", endpoint, e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Asks the probe to drop its copy of the resource.
        /// </summary>
        public bool DeleteRepositoryResource(ProbeRepositoryEndpoint endpoint, FileDescription fileDescription)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            lock (channelLock)
            {
                OpenChannel(endpoint);
                return calls.DeleteRepositoryResource(endpoint.Host, endpoint.Port, OBJECT_NAME, fileDescription);
            }
        }

        public bool GetRepositoryResourceDownloadInfo(ProbeRepositoryEndpoint endpoint, FileDescription fileDescription, string localPath, Func<bool> validate)
        {
            string thread = Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString();
            return GetRepositoryResourceDownloadInfo(endpoint, fileDescription, localPath, validate, thread, DownloadResource.Regular);
        }

        public bool GetRepositoryResourceDownloadInfo(ProbeRepositoryEndpoint endpoint, FileDescription fileDescription, string localPath, Func<bool> validate, string criticalThread)
        {
            return GetRepositoryResourceDownloadInfo(endpoint, fileDescription, localPath, validate, criticalThread, DownloadResource.Regular);
        }

        /// <summary>
        /// Copies the resource from the probe to localPath. While the probe is still fetching it,
        /// the probe is asked again every few seconds, up to the SIS download timeout, pinging the
        /// caller's critical thread meanwhile. Returns true when the copy passes the size and
        /// checksum check and validate (if given); false when the probe fails, times out or the
        /// copy is invalid. Remoting errors are thrown.
        /// </summary>
        public bool GetRepositoryResourceDownloadInfo(ProbeRepositoryEndpoint endpoint, FileDescription fileDescription, string localPath, Func<bool> validate, string criticalThread, DownloadResource resource)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            if (fileDescription == null) throw new ArgumentNullException("fileDescription");
            if (string.IsNullOrEmpty(localPath)) throw new ArgumentNullException("localPath");

            Utility.CreateDirectoriesAsNeeded(localPath);
            string partPath = localPath + ".part";
            DateTime deadline = DateTime.Now.AddMilliseconds(ApplianceConfig.Instance.SISDownloadTimeoutMilliseconds);
            bool complete = false;
            try
            {
                using (FileStream output = new FileStream(partPath, FileMode.Create, FileAccess.Write))
                {
                    int offset = 0;
                    while (!complete)
                    {
                        CriticalThreads.Instance.Ping(criticalThread);
                        RepositoryResourceDownloadInfo info;
                        lock (channelLock)
                        {
                            OpenChannel(endpoint);
                            info = FetchBlock(endpoint, fileDescription, offset, resource);
                        }

                        switch (info.Status)
                        {
                            case DownloadStatus.Completed:
                                int length = info.Block == null ? 0 : info.Block.Length;
                                output.Write(info.Block ?? new byte[0], 0, length);
                                offset += length;
                                complete = length < BLOCK_SIZE;
                                break;

                            case DownloadStatus.Queued:
                            case DownloadStatus.Downloading:
                                if (DateTime.Now > deadline)
                                {
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.WarnFormat("Probe {0} still has {1} in state {2} after the timeout", endpoint, fileDescription.ResourcePath, info.Status);
                                    }
                                    return false;
                                }
                                Thread.Sleep(PROBE_POLL_INTERVAL_MS);
                                break;

                            default:
                                if (logger.IsWarnEnabled)
                                {
                                    logger.WarnFormat("Probe {0} reports {1} for {2}", endpoint, info.Status, fileDescription.ResourcePath);
                                }
                                return false;
                        }
                    }
                }

                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
                File.Move(partPath, localPath);
            }
            finally
            {
                if (File.Exists(partPath))
                {
                    File.Delete(partPath);
                }
            }

            bool valid = fileDescription.IsValidAt(localPath);
            if (valid && validate != null)
            {
                valid = validate();
            }
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("Downloaded {0} from probe {1} to {2}, valid={3}", fileDescription.ResourcePath, endpoint, localPath, valid);
            }
            return valid;
        }

        private RepositoryResourceDownloadInfo FetchBlock(ProbeRepositoryEndpoint endpoint, FileDescription fileDescription, int offset, DownloadResource resource)
        {
            switch (resource)
            {
                case DownloadResource.Agent:
                    return calls.GetNAgentResourceDownloadInfo(endpoint.Host, endpoint.Port, OBJECT_NAME, fileDescription, offset, BLOCK_SIZE);
                case DownloadResource.ThirdPartySIS:
                    return calls.GetRepositoryResourceDownloadInfoThirdPartySIS(endpoint.Host, endpoint.Port, OBJECT_NAME, fileDescription, offset, BLOCK_SIZE);
                default:
                    return calls.GetRepositoryResourceDownloadInfo(endpoint.Host, endpoint.Port, OBJECT_NAME, fileDescription, offset, BLOCK_SIZE);
            }
        }

        /// <summary>
        /// Makes sure the client channel for the endpoint's port carries the endpoint's key.
        /// Must be called with channelLock held.
        /// </summary>
        private void OpenChannel(ProbeRepositoryEndpoint endpoint)
        {
            string key;
            if (channelKeys.TryGetValue(endpoint.Port, out key))
            {
                if (string.Equals(key, endpoint.AuthenticationKey))
                {
                    return;
                }
                calls.DisallowPort(endpoint.Port);
                channelKeys.Remove(endpoint.Port);
            }
            calls.AllowBranovikChannel(endpoint.Port, CHANNEL_TIMEOUT_MS, endpoint.AuthenticationKey);
            channelKeys[endpoint.Port] = endpoint.AuthenticationKey;
        }
    }
}
