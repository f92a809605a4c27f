using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Disk spool for task results that could not be sent to the central server. Scan task data
    /// goes to Cache_*.xml files and remote execution results to RemoteExCache_*.xml files in the
    /// cache folder. Each file holds one XML-serialized array and is deleted once the server has
    /// taken it. File names sort in the order the files were written, so the oldest data is
    /// resent first.
    /// </summary>
    public class DataPersistenceManager
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(DataPersistenceManager)));

        private static DataPersistenceManager instance = new DataPersistenceManager();

        private const string SCAN_CACHE_PREFIX = "Cache_";
        private const string REMOTE_EXEC_CACHE_PREFIX = "RemoteExCache_";
        private const string CACHE_EXTENSION = ".xml";

        private static readonly XmlSerializer scanDataSerializer = new XmlSerializer(typeof(T_DataWithState[]));
        private static readonly XmlSerializer remoteExecSerializer = new XmlSerializer(typeof(T_RemoteExecutionTaskResult[]));

        /// <summary>
        /// Guards writing, reading and deleting of the cache files.
        /// </summary>
        private object fileLock = new object();

        /// <summary>
        /// One resend at a time per kind of file, so the sender threads and the persistence timer
        /// never send the same file twice.
        /// </summary>
        private object scanSendLock = new object();
        private object remoteExecSendLock = new object();

        /// <summary>
        /// Keeps names unique for files written within the same millisecond.
        /// </summary>
        private int fileCounter = 0;

        public static DataPersistenceManager getInstance() { return instance; }

        /// <summary>
        /// Folder holding the cache files; it is created when missing.
        /// </summary>
        private string CacheFolder
        {
            get
            {
                string folder = Utility.GetCacheFolder();
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
        }

        #region Spooling

        /// <summary>
        /// Moves the scan task data of every queued response to cache files. Responses of other
        /// types stay in the queue, in their order.
        /// </summary>
        public void submitToCache(ref Queue queue)
        {
            SpoolQueue(queue, true, false);
        }

        /// <summary>
        /// Moves the remote execution results of every queued response to cache files. Responses
        /// of other types stay in the queue, in their order.
        /// </summary>
        public void submitToCacheRemoteExec(ref Queue queue)
        {
            SpoolQueue(queue, false, true);
        }

        /// <summary>
        /// Used when the agent stops: moves both scan task data and remote execution results of the
        /// queued responses to cache files.
        /// </summary>
        public void submitAllToCache(ref Queue queue)
        {
            SpoolQueue(queue, true, true);
        }

        /// <summary>
        /// Writes one block of scan task data to a cache file.
        /// </summary>
        public void submitToCache_WLock(ref T_DataWithState[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            lock (fileLock)
            {
                WriteCacheFile(SCAN_CACHE_PREFIX, scanDataSerializer, data);
            }
        }

        /// <summary>
        /// Writes one block of remote execution results to a cache file.
        /// </summary>
        public void submitToCacheRemoteExec_WLock(ref T_RemoteExecutionTaskResult[] results)
        {
            if (results == null || results.Length == 0)
            {
                return;
            }
            lock (fileLock)
            {
                WriteCacheFile(REMOTE_EXEC_CACHE_PREFIX, remoteExecSerializer, results);
            }
        }

        /// <summary>
        /// Drains the queue under its lock. The selected kinds of data are written to cache files,
        /// in blocks of DataBlockSize items; every other response is put back into the queue.
        /// </summary>
        private void SpoolQueue(Queue queue, bool scanData, bool remoteExecData)
        {
            if (queue == null)
            {
                return;
            }

            List<T_DataWithState> scanItems = new List<T_DataWithState>();
            List<T_RemoteExecutionTaskResult> remoteExecItems = new List<T_RemoteExecutionTaskResult>();

            lock (queue.SyncRoot)
            {
                int count = queue.Count;
                for (int i = 0; i < count; i++)
                {
                    DTOResponse response = queue.Dequeue() as DTOResponse;
                    if (response == null)
                    {
                        PerfMon.Instance.IncTaskResponseQueueCount(false);
                        continue;
                    }

                    if (scanData && response.getTaskType() == DTOResponse.TYPE_SCAN_TASK)
                    {
                        T_DataWithState[] withStates = response.GetDataWithState();
                        if (withStates != null)
                        {
                            scanItems.AddRange(withStates);
                        }
                        PerfMon.Instance.IncTaskResponseQueueCount(false);
                    }
                    else if (remoteExecData && response.getTaskType() == DTOResponse.TYPE_REMOTE_EXE_TASK)
                    {
                        T_RemoteExecutionTaskResult[] results = response.getRemoteExeJobResult();
                        if (results != null)
                        {
                            remoteExecItems.AddRange(results);
                        }
                        PerfMon.Instance.IncTaskResponseQueueCount(false);
                    }
                    else
                    {
                        queue.Enqueue(response);
                    }
                }

                lock (fileLock)
                {
                    int blockSize = DataPersistenceConfig.Instance.DataBlockSize;
                    if (blockSize <= 0)
                    {
                        blockSize = Math.Max(1, Math.Max(scanItems.Count, remoteExecItems.Count));
                    }
                    for (int start = 0; start < scanItems.Count; start += blockSize)
                    {
                        WriteCacheFile(SCAN_CACHE_PREFIX, scanDataSerializer,
                            scanItems.GetRange(start, Math.Min(blockSize, scanItems.Count - start)).ToArray());
                    }
                    // Results of one remote execution task are sent together, so they are kept in
                    // one file whatever the block size.
                    if (remoteExecItems.Count > 0)
                    {
                        WriteCacheFile(REMOTE_EXEC_CACHE_PREFIX, remoteExecSerializer, remoteExecItems.ToArray());
                    }
                }
            }

            if (Logger.IsInfoEnabled && (scanItems.Count > 0 || remoteExecItems.Count > 0))
            {
                Logger.InfoFormat("Spooled {0} scan task results and {1} remote execution results to cache files.", scanItems.Count, remoteExecItems.Count);
            }
        }

        /// <summary>
        /// Serializes the array to a temporary file and renames it to its cache name, so a reader
        /// never sees a half-written cache file.
        /// </summary>
        private void WriteCacheFile(string prefix, XmlSerializer serializer, object data)
        {
            string folder = CacheFolder;
            string name = prefix + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_"
                + Interlocked.Increment(ref fileCounter).ToString("D6") + CACHE_EXTENSION;
            string path = Path.Combine(folder, name);
            string tempPath = path + ".tmp";

            using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(stream, data);
            }
            File.Move(tempPath, path);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Wrote cache file {0}.", path);
            }
        }

        #endregion

        #region Resending

        /// <summary>
        /// Tells whether the cache folder holds files matching the pattern, such as "Cache_*.xml".
        /// </summary>
        public bool HasCacheFiles(string pattern)
        {
            lock (fileLock)
            {
                string folder = Utility.GetCacheFolder();
                return Directory.Exists(folder) && Directory.GetFiles(folder, pattern).Length > 0;
            }
        }

        /// <summary>
        /// Resends the scan task cache files, oldest first, and deletes each one the server took.
        /// Data the server rejected as a generic error is dropped, as for live data. Returns true
        /// when no cache file is left; false when the agent status is not Normal or a send failed.
        /// </summary>
        public bool SendPersistedData()
        {
            lock (scanSendLock)
            {
                foreach (string file in GetCacheFiles(SCAN_CACHE_PREFIX))
                {
                    if (StatusMachine.Instance.Status != AgentStatus.Normal)
                    {
                        return false;
                    }

                    T_DataWithState[] data = (T_DataWithState[])ReadCacheFile(file, scanDataSerializer);
                    if (data == null || data.Length == 0)
                    {
                        continue;
                    }

                    int[] malformedTaskIds;
                    AgentStatus agentStatus;
                    string serverMsg;
                    int[] invalidTaskIds = ServerProxy.Instance.submitTask(data, out malformedTaskIds, out agentStatus, out serverMsg);

                    if (serverMsg != null && serverMsg.Contains("8400"))
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Server returned message 8400 while resending cached data. Set the Agent/Probe status to SERVERBUSY");
                        }
                        StatusMachine.Instance.Status = AgentStatus.ServerBusy;
                    }

                    if (agentStatus == AgentStatus.Normal || agentStatus == AgentStatus.Normal2)
                    {
                        if (agentStatus == AgentStatus.Normal2 && Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("The server rejected the cached data of {0} with a generic error; the data is dropped.", file);
                        }
                        if (invalidTaskIds != null && invalidTaskIds.Length > 0 && Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("The server reported {0} invalid tasks for cache file {1}.", invalidTaskIds.Length, file);
                        }
                        DeleteCacheFile(file);
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("Failed to resend cache file {0}, agent status {1}.", file, agentStatus);
                        }
                        return false;
                    }
                }
                return !HasCacheFiles(SCAN_CACHE_PREFIX + "*" + CACHE_EXTENSION);
            }
        }

        /// <summary>
        /// Resends the remote execution cache files, oldest first, and deletes each one once the
        /// call left the agent status Normal (or Normal2, a generic server error). Returns true when
        /// no cache file is left.
        /// </summary>
        public bool SendPersistedRemoteExecutionData()
        {
            lock (remoteExecSendLock)
            {
                foreach (string file in GetCacheFiles(REMOTE_EXEC_CACHE_PREFIX))
                {
                    if (StatusMachine.Instance.Status != AgentStatus.Normal)
                    {
                        return false;
                    }

                    T_RemoteExecutionTaskResult[] results = (T_RemoteExecutionTaskResult[])ReadCacheFile(file, remoteExecSerializer);
                    if (results == null || results.Length == 0)
                    {
                        continue;
                    }

                    // Results are grouped by task, as SubmitRemoteExecResponse sends them.
                    Dictionary<int, List<T_RemoteExecutionTaskResult>> byTask = new Dictionary<int, List<T_RemoteExecutionTaskResult>>();
                    foreach (T_RemoteExecutionTaskResult result in results)
                    {
                        int taskId = result.RemoteExecutionTaskID.GetValueOrDefault();
                        if (!byTask.ContainsKey(taskId))
                        {
                            byTask.Add(taskId, new List<T_RemoteExecutionTaskResult>());
                        }
                        byTask[taskId].Add(result);
                    }

                    foreach (KeyValuePair<int, List<T_RemoteExecutionTaskResult>> task in byTask)
                    {
                        ServerProxy.Instance.submitRemoteExectionTask(task.Value.ToArray(), task.Key);
                        AgentStatus status = StatusMachine.Instance.Status;
                        if (status != AgentStatus.Normal && status != AgentStatus.Normal2)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("Failed to resend cache file {0}, agent status {1}.", file, status);
                            }
                            return false;
                        }
                    }
                    DeleteCacheFile(file);
                }
                return !HasCacheFiles(REMOTE_EXEC_CACHE_PREFIX + "*" + CACHE_EXTENSION);
            }
        }

        /// <summary>
        /// Cache files with the prefix, oldest first.
        /// </summary>
        private string[] GetCacheFiles(string prefix)
        {
            lock (fileLock)
            {
                string folder = Utility.GetCacheFolder();
                if (!Directory.Exists(folder))
                {
                    return new string[0];
                }
                string[] files = Directory.GetFiles(folder, prefix + "*" + CACHE_EXTENSION);
                Array.Sort(files, StringComparer.Ordinal);
                return files;
            }
        }

        /// <summary>
        /// Reads one cache file. A file that cannot be read back is renamed to .bad, so it no
        /// longer blocks the files behind it, and null is returned.
        /// </summary>
        private object ReadCacheFile(string file, XmlSerializer serializer)
        {
            lock (fileLock)
            {
                try
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        return serializer.Deserialize(stream);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Cache file " + file + " can not be read, it is set aside.", e);
                    }
                    string badFile = file + ".bad";
                    if (File.Exists(badFile))
                    {
                        File.Delete(badFile);
                    }
                    File.Move(file, badFile);
                    return null;
                }
            }
        }

        private void DeleteCacheFile(string file)
        {
            lock (fileLock)
            {
                File.Delete(file);
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Cache file {0} sent and deleted.", file);
            }
        }

        #endregion
    }
}
