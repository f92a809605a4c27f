/*
 * Sends task results from the agent to the central server on background workers. EnqueueForSubmit
 * routes each DTOResponse by task type into one of two synchronized queues and signals the
 * matching AutoResetEvent, waking a dedicated sender thread; raw T_DataWithState arrays instead go
 * into a locked list that a triggered worker drains. Each sender reads the shared StatusMachine
 * status on every pass. When the status is not Normal it hands queued data to
 * DataPersistenceManager for cache files. When it is Normal it first replays cached files, then
 * submits its queue through ServerProxy. Ids returned by the submit calls on both sender threads
 * collect in a static invalid-task list that other code queries and prunes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using dradaria.agent.framework.cache;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Process-wide singleton: initializing the static fields creates the only instance, and its
    /// constructor sets up both sender threads and the triggered worker.
    /// </summary>
    public class DataSender
    {
		/// <summary>
		/// Returns the instance built during static initialization, with no lazy creation, so every
		/// caller shares the same queues, events and workers.
		/// </summary>
		public static DataSender getInstance() { return mDataSender;}

        /// <summary>
        /// Membership test on the static list that the sender threads fill with ids returned after
        /// submission. The boxed int is compared by value, so an id added twice still answers true
        /// once it has been removed only once.
        /// </summary>
        public bool isInvalidTask(int taskId)
        {
            bool ret = DataSender.mInvalidTaskList.Contains(taskId);
            return ret;
        }

        /// <summary>
        /// ArrayList.Remove drops only the first matching entry and does nothing when the id is
        /// absent. Ids are appended without a duplicate check, so an id reported twice stays listed
        /// until it is removed twice. Any exception is logged and swallowed, so callers never see a
        /// failure.
        /// </summary>
        public void removeInvalidTask(int taskId)
        {
            try
            {
                DataSender.mInvalidTaskList.Remove(taskId);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Remove invalid task {0} from the invalid task table.", taskId);
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Failed to remove invalid task {0}.", taskId);
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Declared before mDataSender: static field initializers run in textual order, and the
        /// constructor hands this logger to the triggered worker while static initialization is
        /// still running.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(DataSender)));

        /// <summary>
        /// Scan-type responses wait here until SendScanTaskData batches them. The synchronized
        /// wrapper makes each single call thread-safe. The field itself is passed by ref to the
        /// cache writer.
        /// </summary>
        private static Queue scanTaskQueue = Queue.Synchronized(new Queue());

        /// <summary>
        /// Every response whose type is not TYPE_SCAN_TASK lands here and is sent one at a time by
        /// SendNonScanTaskData.
        /// </summary>
        private static Queue nonScanTaskQueue = Queue.Synchronized(new Queue());

        /// <summary>
        /// Keep this after Logger and both queues, because the constructor runs inside static
        /// initialization and the workers it sets up use them. mInvalidTaskList, declared below, is
        /// assigned only after this constructor returns.
        /// </summary>
        private static DataSender mDataSender = new DataSender();

        /// <summary>
        /// A plain ArrayList shared by both sender threads and the public query methods; entries
        /// stay until removeInvalidTask drops them.
        /// </summary>
        private static ArrayList mInvalidTaskList = new ArrayList();

        public const int MAX_NONSCANTASK_QUEUE_SIZE = 3000;

        /// <summary>
        /// CriticalThreads handle for the scan sender loop; Stop aborts the thread through it.
        /// </summary>
        private dradaria.agent.framework.util.IThreadInfo mScanTaskSubmitThread;

        /// <summary>
        /// CriticalThreads handle for the non-scan sender loop; Stop aborts the thread through it.
        /// </summary>
        private dradaria.agent.framework.util.IThreadInfo mNonScanTaskSubmitThread;

        /// <summary>
        /// Set by EnqueueForSubmit for scan responses. Because it auto-resets, several Set calls
        /// made before the thread waits collapse into one wake-up, so the sender works on whatever
        /// is queued rather than one item per signal.
        /// </summary>
        private AutoResetEvent mScanTaskSubmitEvent;

        /// <summary>
        /// Non-scan counterpart of the scan event; the same collapsing of repeated Set calls
        /// applies.
        /// </summary>
        private AutoResetEvent mNonScanTaskSubmitEvent;

        /// <summary>
        /// Runs ExecuteAsynchronousServiceSubmit for data passed to the array overload of
        /// EnqueueForSubmit.
        /// </summary>
        private dradaria.agent.framework.util.TriggeredThreadUsingDelegates asynchronousServiceTTUD;

        private DataSender()
        {
            // Both events start unsignaled, so each sender first blocks until an enqueue or its
            // five-minute timeout.
            mScanTaskSubmitEvent = new AutoResetEvent(false);
            mNonScanTaskSubmitEvent = new AutoResetEvent(false);
            // The sender methods take an object argument; when it is a
            // CriticalThreads.PingDelegate, the loop calls it after every wake-up.
            mScanTaskSubmitThread =
                dradaria.agent.framework.util.CriticalThreads.Instance.AddThread(new ParameterizedThreadStart(SendScanTaskData), "Scan Task Data Sender", 3600000);
            mNonScanTaskSubmitThread =
                dradaria.agent.framework.util.CriticalThreads.Instance.AddThread(new ParameterizedThreadStart(SendNonScanTaskData), "Non-Scan Task Data Sender", 3600000);

            mScanTaskSubmitThread.StartWatching();
            mNonScanTaskSubmitThread.StartWatching();

			// A queue limit of 1 fits how this worker is used: the enqueued item is always null
			// and the handler drains the whole shared list, so one pending trigger covers every
			// array appended before it runs.
			asynchronousServiceTTUD = new dradaria.agent.framework.util.TriggeredThreadUsingDelegates("AsynchServiceSubmit");
            asynchronousServiceTTUD.Logger = Logger;
            asynchronousServiceTTUD.MaxQueueSize = 1;
            asynchronousServiceTTUD.ExecuteTask += new dradaria.agent.framework.util.ExecuteTaskDelegate(ExecuteAsynchronousServiceSubmit);
            asynchronousServiceTTUD.Start();
        }

        /// <summary>
        /// Aborts both sender threads through their CriticalThreads handles and stops the triggered
        /// worker; nothing still queued is flushed here. The sender loops also end by themselves
        /// once the status machine reports Stop.
        /// </summary>
        public void Stop()
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Stop() Begin");
            }

            mScanTaskSubmitThread.Abort();
            mNonScanTaskSubmitThread.Abort();
			asynchronousServiceTTUD.Stop();

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Stop() End");
            }
        }

        /// <summary>
        /// Convenience overload; the numeric id is turned into a string only for the log messages.
        /// </summary>
        public void EnqueueForSubmit(DTOResponse response, int taskId)
        {
            EnqueueForSubmit(response, taskId.ToString());
        }

        /// <summary>
        /// Routing depends only on getTaskType: TYPE_SCAN_TASK goes to the batching scan queue, and
        /// every other type goes to the one-by-one non-scan queue. taskId appears only in logs.
        /// Each branch enqueues, bumps the perf counter and only then sets the event, so the thread
        /// it wakes always finds the item already queued.
        /// </summary>
        public void EnqueueForSubmit(DTOResponse response, string taskId)
        {
            if (response.getTaskType() == DTOResponse.TYPE_SCAN_TASK)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("EnqueueForSubmit(): Enqueueing scan task data for task id " + taskId);
                }
                scanTaskQueue.Enqueue(response);
                dradaria.agent.framework.util.PerfMon.Instance.IncTaskResponseQueueCount(true);                
                mScanTaskSubmitEvent.Set();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("EnqueueForSubmit(): Sucessfully queued scan task data for task id " + taskId);
                }
            }
            else
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("EnqueueForSubmit(): Enqueueing non-scan task data for task id " + taskId);
                }
                nonScanTaskQueue.Enqueue(response);
                dradaria.agent.framework.util.PerfMon.Instance.IncTaskResponseQueueCount(true);
                mNonScanTaskSubmitEvent.Set();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("EnqueueForSubmit(): Sucessfully queued non-scan task data for task id " + taskId);
                }
            }
        }

        /// <summary>
        /// Guards asynchronousServiceData, which callers append to and the worker swaps out.
        /// </summary>
        object asynchronousServiceDataLock = new object();
        List<T_DataWithState> asynchronousServiceData = new List<T_DataWithState>();

        /// <summary>
        /// Appends under the lock, then enqueues a null trigger; the trigger carries no data, and
        /// the handler reads the shared list instead. A null array makes AddRange throw, which is
        /// caught and logged, so no trigger is enqueued in that case.
        /// </summary>
        public void EnqueueForSubmit(T_DataWithState[] tDataWithState)
        {
            if (Logger.IsInfoEnabled)            {
                Logger.Info("EnqueueForSubmit - begin");
            }
            try
            {
                lock (asynchronousServiceDataLock)
                {                    
                    asynchronousServiceData.AddRange(tDataWithState);                    
                }
                asynchronousServiceTTUD.Enqueue(null);
            }
            catch(Exception e)
            {
                if (Logger.IsErrorEnabled) {
                    Logger.Error("Exception in EnqueueForSubmit", e);
                }
            }
            finally
            {
                if (Logger.IsInfoEnabled) {
                    Logger.Info("EnqueueForSubmit - end");
                }
            }

        }

        /// <summary>
        /// Handler for the triggered worker; arg is not used. During Stop it returns before
        /// touching the list, so the data stays for a later run. Otherwise it copies and clears the
        /// list inside the lock and submits outside it, so callers appending new data never wait on
        /// the network call. The ids returned by this submit are not added to mInvalidTaskList.
        /// </summary>
        private void ExecuteAsynchronousServiceSubmit(object arg)
        {
            if (Logger.IsInfoEnabled) {
                Logger.Info("ExecuteAsynchronousServiceSubmit - begin");
            }
            T_DataWithState[] dataToBeSubmitted = null;
            try
            {
                if (StatusMachine.Instance.Status == AgentStatus.Stop)
                {
                    return;
                }

                lock (asynchronousServiceDataLock)
                {
                    dataToBeSubmitted = asynchronousServiceData.ToArray();
                    asynchronousServiceData.Clear();
                }

                // An empty list is possible when an earlier run already drained data that a later
                // trigger was queued for.
                if (dataToBeSubmitted != null && dataToBeSubmitted.Length > 0)
                {
                    SubmitScanTaskResponses(dataToBeSubmitted);
                }
            }
            catch(Exception e)
            {
                if(Logger.IsErrorEnabled)
                {
                    Logger.Error("Exception in ExecuteAsynchronousServiceSubmit:",e);
                }
            }
            finally
            {
                if (Logger.IsInfoEnabled) {
                    Logger.Info("ExecuteAsynchronousServiceSubmit - end");
                }
            }
        }


        /// <summary>
        /// Held for a whole pass of the scan sender loop, including the batching sleeps and the
        /// network call.
        /// </summary>
        object lockScanTaskSendData = new object();

        /// <summary>
        /// Body of the scan sender thread. Each pass waits for the event or five minutes, and the
        /// timeout result is ignored, so a timed-out pass still processes the queue. On each pass,
        /// Stop ends the loop, any other non-Normal status hands the whole queue to the cache
        /// writer, and Normal replays Cache_*.xml files and then sends one batch. Exceptions are
        /// logged per pass and the loop goes on.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        private void SendScanTaskData(object obj)
        {
            dradaria.agent.framework.util.CriticalThreads.PingDelegate pinger = null;
            if (obj is dradaria.agent.framework.util.CriticalThreads.PingDelegate)
            {
                pinger = (dradaria.agent.framework.util.CriticalThreads.PingDelegate)obj;
            }

            WaitHandle[] handles = new WaitHandle[] { mScanTaskSubmitEvent };

            while (true)
            {
                try
                {
                    // 1000 * 60 * 5 = 300000 ms, so items left behind by a collapsed signal or by
                    // a full block wait at most about five minutes without a new enqueue.
                    WaitHandle.WaitAll(handles, 1000 * 60 * 5);
                    if (pinger != null)
                    {
                        // The ping runs on every wake, whether signaled or timed out.
                        pinger();
                    }

                    lock (lockScanTaskSendData)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            // break leaves the while loop and ends the thread; leaving the lock
                            // block releases the lock.
                            break;
                        }

                        else if (StatusMachine.Instance.Status != AgentStatus.Normal)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error("The central server is busy or unreachable. Try to save data to cache file...");
                            }
                            // No continue follows, so the pass ends here and the next one waits
                            // again for a signal or the timeout.
                            DataPersistenceManager.getInstance().submitToCache( ref scanTaskQueue);
                        }

                        else
                        {
                            //1. Send the persisted data first.
                            if (DataPersistenceManager.getInstance().HasCacheFiles("Cache_*.xml"))
                            {
                                // When replay reports false and the queue holds more than five
                                // times MaxQueueSize, the queue is emptied and the perf counter
                                // reset, and those responses are dropped. Example: MaxQueueSize
                                // 200 gives a limit of 1000, so 1001 queued responses are cleared,
                                // while 1000 stay and are sent. continue then skips sending for
                                // this pass.
                                bool bSendCacheOneTime = DataPersistenceManager.getInstance().SendPersistedData();
                                if (!bSendCacheOneTime)
                                {
                                    int maxQueueSize = DataPersistenceConfig.Instance.MaxQueueSize;
                                    if (scanTaskQueue.Count > maxQueueSize * 5)
                                    {
                                        if(Logger.IsErrorEnabled) {
                                            Logger.Error("There are too many responses in the task response queue, clear the task response queue");
                                        }
                                        scanTaskQueue.Clear();
                                        dradaria.agent.framework.util.PerfMon.Instance.SetTaskResponseQueueCount(0);
                                        continue;
                                    }
                                }
                            }

                            ////2. Send the responses in the local queue
                            if (scanTaskQueue.Count > 0)
                            {
                                #region Scan Task
                                // Status is read again because replaying cache files may have
                                // taken time.
                                if (StatusMachine.Instance.Status == AgentStatus.Stop)
                                {
                                    break;
                                }

                                // Upper bound on how many responses one submit carries.
                                int iWorkingBlockSize = DataPersistenceConfig.Instance.DataBlockSize;
                                //Define the responses for sending to the server as a result of
                                //the optimization of the submit jobs time intervals
                                DTOResponse[] responses = null;

                                int[] iInvalidTaskId = null;

                                ArrayList responsesToDequeue = new ArrayList();

                                // Because of <=, the loop makes DataSubmitWaitCount + 1 passes,
                                // and each pass after the first sleeps DataSubmitWaitTime so that
                                // more responses can join the same submit. It stops early when the
                                // block fills or the queue is found empty. Example: block size 50,
                                // wait count 2, 20 queued: pass 0 takes 20; pass 1 sleeps, finds
                                // 40 new, takes 30 and stops at 50, leaving 10 for a later pass.
                                for (int iCnt = 0; iCnt <= ApplianceConfig.Instance.DataSubmitWaitCount; iCnt++)
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat("SendScanTaskData(): Begining iteration {0} of the task submit optimization loop.",iCnt);
                                    }

                                    if (StatusMachine.Instance.Status == AgentStatus.Stop)
                                    {
                                        // return, not break: this leaves the method and ends the
                                        // sender thread, and responses already gathered in this
                                        // pass are not submitted.
                                        return;
                                    }

                                    if (iCnt > 0)
                                    {
                                        if (Logger.IsDebugEnabled)
                                        {
                                            Logger.DebugFormat("SendScanTaskData(): Sleeping for DataSubmitWaitTime = {0} ms",ApplianceConfig.Instance.DataSubmitWaitTime);
                                        }

                                        Thread.Sleep(ApplianceConfig.Instance.DataSubmitWaitTime);
                                    }

                                    // On the first pass the outer Count check already found items,
                                    // so this matters after a sleep.
                                    if (scanTaskQueue.Count == 0)
                                    {
                                        if (Logger.IsDebugEnabled)
                                        {
                                            Logger.Debug("SendScanTaskData(): No more scan tasks in queue after sleeping - exiting loop to submit tasks.");
                                        }
                                        break;
                                    }

                                    //Send the responses in the local queue
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug("SendScanTaskData(): Dequeueing scan tasks from queue into DTOResponse list.");
                                    }
                                    int deqCount = 0;
                                    // Every dequeued item decrements the perf counter, matching
                                    // the increment on enqueue. Null entries are skipped: they
                                    // count in deqCount but not toward the block size.
                                    while (responsesToDequeue.Count < iWorkingBlockSize && scanTaskQueue.Count > 0)
                                    {
                                        DTOResponse response = (DTOResponse)scanTaskQueue.Dequeue();
                                        dradaria.agent.framework.util.PerfMon.Instance.IncTaskResponseQueueCount(false);                                        
                                        if (response != null)
                                        {
                                            responsesToDequeue.Add(response);
                                        }
                                        deqCount++;
                                    }
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat("SendScanTaskData(): Dequeued {0} scan tasks from queue into DTOResponse list.", deqCount);
                                    }

                                    if (responsesToDequeue.Count >= iWorkingBlockSize)
                                    {
                                        if (Logger.IsDebugEnabled)
                                        {
                                            Logger.DebugFormat("SendScanTaskData(): Max data block size reached - {0} tasks.",responsesToDequeue.Count);
                                        }
                                        break;
                                    }
                                }

                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("SendScanTaskData(): Out of scan-task submit optimization loop and about to send the DTOResponse list to SubmitScanTaskResponses().");
                                }
                                responses = (DTOResponse[])responsesToDequeue.ToArray(typeof(DTOResponse));
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("SendScanTaskData(): Calling SubmitScanTaskResponses() with {0} tasks to submit",responsesToDequeue.Count);
                                }
                                // The returned array is treated as ids of invalid tasks. It is
                                // null when the data went to cache, when submitTask returned null,
                                // or when the submit threw.
                                iInvalidTaskId = SubmitScanTaskResponses(responses);

                                responsesToDequeue.Clear();
                                responsesToDequeue = null;
                                responses = null;

                                // Ids are appended with no duplicate check.
                                if (iInvalidTaskId != null && iInvalidTaskId.Length > 0)
                                {
                                    foreach (int iId in iInvalidTaskId)
                                    {
                                        mInvalidTaskList.Add(iId);
                                    }
                                    iInvalidTaskId = null;
                                }
                                #endregion
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("DataSender.SendScanTaskData(): Outer loop error: " + e.Message);
                    }
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Held for a whole pass of the non-scan sender loop, including every submit and the 10 ms
        /// sleeps.
        /// </summary>
        object lockNonScanTaskSendData = new object();

        /// <summary>
        /// Body of the non-scan sender thread, with the same wait, ping and Stop handling as the
        /// scan sender. It differs in three ways: a non-Normal status caches the queue with the
        /// remote-execution writer and continues, replay looks for RemoteExCache_*.xml files, and
        /// sending drains the whole queue one response at a time with no batching.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        private void SendNonScanTaskData(object obj)
        {
            dradaria.agent.framework.util.CriticalThreads.PingDelegate pinger = null;
            if (obj is dradaria.agent.framework.util.CriticalThreads.PingDelegate)
            {
                pinger = (dradaria.agent.framework.util.CriticalThreads.PingDelegate)obj;
            }

            WaitHandle[] handles = new WaitHandle[] { mNonScanTaskSubmitEvent };

            while (true)
            {
                try
                {
                    WaitHandle.WaitAll(handles, 1000 * 60 * 5);
                    if (pinger != null)
                    {
                        pinger();
                    }

                    lock (lockNonScanTaskSendData)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            break;
                        }

                        else if (StatusMachine.Instance.Status != AgentStatus.Normal)
                        {

                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error("The central server is busy or unreachable. Try to save data to cache file...");
                            }
                            DataPersistenceManager.getInstance().submitToCacheRemoteExec(ref nonScanTaskQueue);
                            continue;
                        }

                        else
                        {
                            //1. Send the persisted data first.
                            if (DataPersistenceManager.getInstance().HasCacheFiles("RemoteExCache_*.xml"))
                            {
                                bool bSendCacheOneTime = DataPersistenceManager.getInstance().SendPersistedRemoteExecutionData();
                                if (!bSendCacheOneTime)
                                {
                                    int maxQueueSize = DataPersistenceConfig.Instance.MaxQueueSize;
                                    // Same limit as the scan sender: more than five times
                                    // MaxQueueSize clears the queue and resets the perf counter.
                                    if (nonScanTaskQueue.Count > maxQueueSize * 5)
                                    {
                                        if (Logger.IsErrorEnabled) {
                                            Logger.Error("There are too many responses in the task response queue, clear the task response queue");
                                        }
                                        nonScanTaskQueue.Clear();
                                        dradaria.agent.framework.util.PerfMon.Instance.SetTaskResponseQueueCount(0);
                                        continue;
                                    }
                                }
                            }

                            // Drains until the queue is empty within one pass, so items enqueued
                            // meanwhile are sent in the same pass, while holding the lock.
                            while (nonScanTaskQueue.Count > 0)
                            {
                                if (StatusMachine.Instance.Status == AgentStatus.Stop)
                                {
                                    // This break leaves only the drain loop; the next pass sees
                                    // Stop and ends the thread.
                                    break;
                                }

                                //Send the responses in the local queue
                                DTOResponse response = (DTOResponse)nonScanTaskQueue.Dequeue();
                                if (response != null)
                                {
                                    // SubmitNonScanTaskResponse has no catch of its own, so an
                                    // exception lands in the outer catch: the response already
                                    // dequeued is not retried, and the rest of the queue waits for
                                    // the next pass.
                                    int[] iInvalidTaskId = SubmitNonScanTaskResponse(response);
                                    if (iInvalidTaskId != null && iInvalidTaskId.Length > 0)
                                    {
                                        foreach (int iId in iInvalidTaskId)
                                        {
                                            mInvalidTaskList.Add(iId);
                                        }
                                    }
                                    iInvalidTaskId = null;
                                    response = null;
                                }
                                // The 10 ms pause also runs for null entries.
                                Thread.Sleep(10);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("DataSender.SendNonScanTaskData(): Outer loop error: " + e.Message);
                    }
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the T_DataWithState arrays of all responses into one array, skipping null or
        /// empty ones, and builds a list of response ids for logging; ids 7 and 9 give "7, 9, ".
        /// When the status is not Normal, the data and the whole scan queue go to cache files. When
        /// it is Normal, submitTask sends the data and its return is handed back. Exceptions are
        /// logged and null is returned.
        /// </summary>
        private static int[] SubmitScanTaskResponses(DTOResponse[] responses)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SubmitScanTaskResponses() : Begin");
            }
            int[] result = null;
            try
            {
                String taskIdConnection = "";
                ArrayList dataWithStateList = new ArrayList();
                foreach (DTOResponse response in responses)
                {
                    T_DataWithState[] wihStates = response.GetDataWithState();
                    if (wihStates != null && wihStates.Length > 0)
                    {
                        dataWithStateList.AddRange(wihStates);
                    }

                    taskIdConnection += response.getId().ToString() + ", ";
                }

                T_DataWithState[] dataToBeSubmitted = (T_DataWithState[])dataWithStateList.ToArray(typeof(T_DataWithState));
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Preparing to send responses of task {0}.", taskIdConnection);
                }

                if (StatusMachine.Instance.Status != AgentStatus.Normal)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat("The current agent status is {0}. Can not send data to central server.", StatusMachine.Instance.Status);
                    }
                    DataPersistenceManager.getInstance().submitToCache_WLock(ref dataToBeSubmitted);
                    DataPersistenceManager.getInstance().submitToCache(ref scanTaskQueue);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Serialized responses to cache files for task {0}.", taskIdConnection);
                    }
                }
                else
                {
                    int[] scanTaskResultError = null;
                    //Call the WebService to send data to the server
                    AgentStatus agentStatus = AgentStatus.Normal;
                    ServerProxy Proxy = ServerProxy.Instance;
                    string errorConnection = String.Empty;
                    result = Proxy.submitTask(dataToBeSubmitted, out scanTaskResultError, out agentStatus, out errorConnection);
                    // A connection error text containing 8400 switches the shared status to
                    // ServerBusy, so the next sender pass caches instead of sending. The
                    // agentStatus returned by the call still decides the handling below.
                    if (errorConnection.Contains("8400"))
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Execute: Server returned message 8400 for SubmitScanTaskResponses. Set the Agent/Probe status to SERVERBUSY");
                        }
                        StatusMachine.Instance.Status = AgentStatus.ServerBusy;
                    }

                    if (agentStatus == AgentStatus.Normal)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Successfuly submitted responses of task {0}.", taskIdConnection);
                        }

                        // Malformed-data entries are only logged; the submit is still treated as
                        // done.
                        if (scanTaskResultError != null)
                        {
                            foreach (int error in scanTaskResultError)
                            {
                                if(Logger.IsErrorEnabled) {
                                    Logger.ErrorFormat("Execute: Malformated data from task : " + error);
                                }
                            }
                            scanTaskResultError = null;
                        }
                    }
                    else if (agentStatus == AgentStatus.Normal2)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Data submit was failed due to generic server error.");
                        }
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("Failed to submit responses of task {0}.", taskIdConnection);
                        }
                    }
                    else
                    {
                        // Any other returned status caches this data and the remaining queue, the
                        // same as the not-Normal branch.
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Data submit was failed. Try to save data to cache file...");
                        }
                        DataPersistenceManager.getInstance().submitToCache_WLock(ref dataToBeSubmitted);
                        DataPersistenceManager.getInstance().submitToCache(ref scanTaskQueue);
                        if (Logger.IsDebugEnabled) {
                            Logger.DebugFormat("Serialized responses to cache files for task {0}.", taskIdConnection);
                        }
                    }
                }

                dataWithStateList.Clear();
                dataWithStateList = null;
                dataToBeSubmitted = null;
                taskIdConnection = null;
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed to submit scan task array to central server.");
                }
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(e, e);
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SubmitScanTaskResponses(<T_DataWithState[]>) : End");
            }
            return result;
        }

        /// <summary>
        /// Submit scan task data to the central server.
        /// This method is invoked by the multi-thread task consuming framework.
        /// </summary>
        /// <param name="data">Array of scan task data. Each task has one piece of data.</param>
        private static int[] SubmitScanTaskResponses(T_DataWithState[] data)
        {
            // Same flow as the DTOResponse overload minus the flattening; the log list comes from
            // each element's TaskID. Its shown caller passes only non-empty arrays, and a null
            // array would throw in the loop, be logged and return null.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SubmitScanTaskResponses(<T_DataWithState[]>) : Begin");
            }

            int[] result = null;
            try
            {
                String taskIdConnection = "";
                foreach (T_DataWithState dataWithState in data)
                {
                    taskIdConnection += dataWithState.TaskID.ToString() + ", ";
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Preparing to send responses of task {0}.", taskIdConnection);
                }

                if (StatusMachine.Instance.Status != AgentStatus.Normal)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat("The current agent status is {0}. Can not send data to central server.", StatusMachine.Instance.Status);
                    }
                    // The whole scan queue also goes to the cache writer, even on the asynchronous
                    // path, whose data never came from that queue.
                    DataPersistenceManager.getInstance().submitToCache_WLock(ref data);
                    DataPersistenceManager.getInstance().submitToCache(ref scanTaskQueue);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Serialized responses to cache files for task {0}.", taskIdConnection);
                    }
                }
                else
                {
                    int[] scanTaskResultError = null;
                    //Call the WebService to send data to the server
                    AgentStatus agentStatus = AgentStatus.Normal;
                    ServerProxy Proxy = ServerProxy.Instance;
                    string errorConnection = String.Empty;
                    result = Proxy.submitTask(data, out scanTaskResultError, out agentStatus, out errorConnection);
                    // Same 8400 check and ServerBusy switch as the other overload.
                    if (errorConnection.Contains("8400"))
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Execute: Server returned message 8400 for SubmitScanTaskResponses. Set the Agent/Probe status to SERVERBUSY");
                        }
                        StatusMachine.Instance.Status = AgentStatus.ServerBusy;
                    }

                    if (agentStatus == AgentStatus.Normal)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Successfuly submitted responses of task {0}.", taskIdConnection);
                        }

                        if (scanTaskResultError != null)
                        {
                            foreach (int error in scanTaskResultError)
                            {
                                if(Logger.IsErrorEnabled) {
                                    Logger.ErrorFormat("Execute: Malformated data from task : " + error);
                                }
                            }
                            scanTaskResultError = null;
                        }
                    }
                    else if (agentStatus == AgentStatus.Normal2)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Data submit was failed due to generic server error.");
                        }
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("Failed to submit responses of task {0}.", taskIdConnection);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Data submit was failed. Try to save data to cache file...");
                        }
                        // The failure branch caches like the not-Normal branch; Normal2 above is
                        // only logged.
                        DataPersistenceManager.getInstance().submitToCache_WLock(ref data);
                        DataPersistenceManager.getInstance().submitToCache(ref scanTaskQueue);
                        if (Logger.IsDebugEnabled) {
                            Logger.DebugFormat("Serialized responses to cache files for task {0}.", taskIdConnection);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed to submit scan task array to central server.");
                }
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(e, e);
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SubmitScanTaskResponses(<T_DataWithState[]>) : End");
            }

            return result;
        }

        /// <summary>
        /// Dispatches one response by task type to the matching ServerProxy call and returns the
        /// ids that call reports. It returns null for remediation, upgrade, unknown types, and a
        /// simple asset task without exactly one record. Unlike the scan path it neither checks
        /// status nor caches. It has no try, so proxy exceptions reach the sender loop's catch.
        /// </summary>
        private static int[] SubmitNonScanTaskResponse(DTOResponse response)
        {
            int taskID = response.getId();
            bool taskLastResult = response.isJobCompleted();
            int type = response.getTaskType();
            string JobError = response.getErrorMessage();

            int[] result = null;
            #region Asset Task

            if (type == DTOResponse.TYPE_ASSET_TASK)
            {
                T_AssetData[] assetTaskData = response.getAssetJobResult();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SubmitNonScanTaskResponse(): TYPE_ASSET_TASK: Retreived task result for sending, taskId= " + taskID);
                }
                // The appliance id stays 0 unless the deploy type is LocalServiceMonitoring, which
                // uses the configured discovery appliance id.
                Int32 assetDiscoApplianceID = 0; //NAGui probe discovery case
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.LocalServiceMonitoring)
                {
                    assetDiscoApplianceID = DiscoveryConfig.Instance.AssetDiscoApplianceID;
                }
                bool bCanceled = false;
                result = ServerProxy.Instance.submitAssetDiscoTask(assetTaskData, assetDiscoApplianceID, taskID, taskLastResult, JobError, true, response.SchedulerType, out bCanceled);
            }

            else if (type == DTOResponse.TYPE_ASSET_TASK_SIMPLE)
            {
                T_AssetData[] assetTaskData = response.getAssetJobResult();
                // Only a result with exactly one asset record is sent; zero or several records
                // send nothing and leave result null. A null array throws here.
                if (assetTaskData.Length == 1)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("SubmitNonScanTaskResponse(): TYPE_ASSET_TASK_SIMPLE: Retreived last logged in user scan task result for sending, taskId= " + taskID);
                    }
                    Int32 assetDiscoApplianceID = 0; //NAGui probe discovery case
                    if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.LocalServiceMonitoring)
                    {
                        assetDiscoApplianceID = DiscoveryConfig.Instance.AssetDiscoApplianceID;
                    }
                    // Unlike the full asset branch, this passes false in place of true and passes
                    // no scheduler type.
                    result = ServerProxy.Instance.submitAssetDiscoTask(assetTaskData, assetDiscoApplianceID, taskID, taskLastResult, JobError, false);
                }
            }
            #endregion

            #region Interface Task

            else if (type == DTOResponse.TYPE_INTERFACE_TASK)
            {
                T_InterfaceData[] interfTaskData = response.getInterfaceJobResult();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SubmitNonScanTaskResponse(): TYPE_INTERFACE_TASK. Retreived task result for sending, taskId= " + taskID);
                }
                result = ServerProxy.Instance.submitInterfaceTask(interfTaskData, taskID, taskLastResult);
            }
            #endregion
            #region Remote_ExeTask

            else if (type == DTOResponse.TYPE_REMOTE_EXE_TASK)
            {
                T_RemoteExecutionTaskResult[] RemoteExeTaskData = response.getRemoteExeJobResult();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SubmitNonScanTaskResponse(): TYPE_REMOTE_EXE_TASK. Retreived task result for sending, taskId= " + taskID);
                }
                // Remote execution is routed through SubmitRemoteExecResponse, which checks status
                // and caches on failure.
                result = SubmitRemoteExecResponse(RemoteExeTaskData);
            }
            #endregion
            #region Remediation_Task

            else if (type == DTOResponse.TYPE_REMEDIATION_TASK)
            {
                T_ActionReport[] RemediationTaskData = response.getRemediationJobResult();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SubmitNonScanTaskResponse(): TYPE_REMEDIATION_TASK. Retreived task result for sending, taskId= " + taskID);
                }
                // Nothing is taken from this call, so result stays null for remediation tasks.
                ServerProxy.Instance.remediationActionReport(RemediationTaskData, taskID, taskLastResult, JobError);
            }

            #endregion

            #region Upgrade_Task

            else if (type == DTOResponse.TYPE_UPGRADE_TASK)
            {
                T_UpgradeStatusInfo upgradeTaskData = response.getUpgradeStatusInfo();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SubmitNonScanTaskResponse(): TYPE_UPGRADE_TASK. Retreived task result for sending, taskId= " + taskID);
                }
                // Nothing is taken from this call either, so result stays null for upgrade tasks.
                ServerProxy.Instance.submitApplianceUpgradeStatus(upgradeTaskData, taskID, taskLastResult, JobError);
            }

            #endregion

            #region Veritas_Task

            else if (type == DTOResponse.TYPE_VERITAS_TASK)
            {
                T_Data[] veritasTaskData = response.getVeritasDiscoJobResult();
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SubmitNonScanTaskResponse(): TYPE_VERITAS_TASK.Retreived task result for sending, taskId= " + taskID);
                }
                // This call takes the task id as a string.
                result = ServerProxy.Instance.submitDiscoveryTask(taskID.ToString(), veritasTaskData, taskLastResult);
            }
            #endregion

            #region Unknown_Task
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Invalid task type({0}) of task {1}.", type, taskID);
                }
            }
            #endregion

            // This success message is written on every path, unknown types included.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Successfuly submitted responses of task {0}.", taskID);
            }
            return result;
        }

        /// <summary>
        /// Returns the live queue, not a copy. Items enqueued through it skip the event Set and the
        /// perf counter, so they wait for the sender's next timed pass.
        /// </summary>
        public Queue getScanTaskQueue()
        {
            return scanTaskQueue;
        }

        /// <summary>
        /// Returns the live non-scan queue; the same lack of signaling applies to items enqueued
        /// through it.
        /// </summary>
        public Queue getNonScanTaskQueue()
        {
            return nonScanTaskQueue;
        }

        /// <summary>
        /// Sends multiple instances of task results with their WorkingID
        /// </summary>
        /// <param name="RemoteExResult">T_RemoteExecutionTaskResult [] containing task results</param>
        private static int[] SubmitRemoteExecResponse(T_RemoteExecutionTaskResult[] RemoteExResult)
        {
            // Returns null without sending when the array is null or empty. The first element's
            // RemoteExecutionTaskID supplies both the log id and the task id for the submit;
            // .Value throws when that id is null, and the exception is caught and logged. When the
            // status is not Normal, the results and the whole non-scan queue go to cache.
            if(Logger.IsDebugEnabled){
                Logger.Debug("SubmitRemoteExTaskResponses() : Begin");
            }
            int[] result = null;
            try
            {
                String taskIdConnection = "";
                if (RemoteExResult != null && RemoteExResult.Length > 0)
                {
                    ServerProxy Proxy = ServerProxy.Instance;
                    taskIdConnection = RemoteExResult[0].RemoteExecutionTaskID.ToString(); // Task ID in each RemoteExResult element is the same.

                    if (StatusMachine.Instance.Status != AgentStatus.Normal)
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("The current agent status is {0}. Can not send data to central server.", StatusMachine.Instance.Status);
                        }
                        DataPersistenceManager.getInstance().submitToCacheRemoteExec_WLock(ref RemoteExResult);
                        // The non-scan queue is passed here through the remote-execution cache
                        // path.
                        DataPersistenceManager.getInstance().submitToCacheRemoteExec(ref nonScanTaskQueue);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Serialized responses to cache files for task {0}.", taskIdConnection);
                        }
                    }
                    else
                    {
                        result = Proxy.submitRemoteExectionTask(RemoteExResult, RemoteExResult[0].RemoteExecutionTaskID.Value);

                        // The shared status is read again after the call, not a status returned by
                        // it, so a status change recorded during the submit sends these results to
                        // cache; Normal2 counts as sent.
                        if (StatusMachine.Instance.Status != AgentStatus.Normal && StatusMachine.Instance.Status != AgentStatus.Normal2)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error("Data submit was failed. Try to save data to cache file...");
                            }
                            DataPersistenceManager.getInstance().submitToCacheRemoteExec_WLock(ref RemoteExResult);//locks the persistency file and copies
                            DataPersistenceManager.getInstance().submitToCacheRemoteExec(ref nonScanTaskQueue);//locks queue and copies
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("Serialized responses to cache files for task {0}.", taskIdConnection);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logged without an IsErrorEnabled check; result stays null.
                Logger.ErrorFormat("Failed to submit scan task array to central server.Exception: {0}", e);
            }

            if( Logger.IsDebugEnabled ){
                Logger.Debug("SubmitRemoteExecResponse() : End");
            }
            return result;
        }

    }

}
