/*
 * Keeps the agent's remote execution and management tasks in step with the server and dispatches
 * them to worker threads or the Quartz scheduler. Server events (a new SOAP session, XMPP
 * messages, new check-config data) call UpdateTasks, which queues a request for a background
 * thread. That thread fetches task lists through ServerProxy and merges them into mTaskTable,
 * keyed by task ID string. Remote-control tasks go straight to a worker thread, ProcessTasks moves
 * the rest into Quartz and purges deleted ones, and Quartz firings return through
 * UpdateFromQTrigger. Every access to mTaskTable here is made under a lock on the table itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Quartz;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using QTaskScheduler;
using PatchManager;

using dradaria.agent.controller;
using dradaria.agent.factory;
using Keys = dradaria.agent.framework.util.Keys;

namespace dradaria.agent.controller {
    public class RemoteTaskHandler {
        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RemoteTaskHandler)));
        
        /// <summary>
        /// Selects what ExecuteUpdateTasks refreshes: RemoteExecutionTask and ManagementTask pick
        /// one list and All picks both. RemoteTunnel matches neither branch, so it refreshes
        /// nothing.
        /// </summary>
        public enum RealtimeTaskType {
            RemoteTunnel,
            RemoteExecutionTask,
            ManagementTask,
            All
        }

        /// <summary>
        /// Set by Stop and polled by StartQuartzScheduler's delay loop, so a stop during the
        /// start-up delay cancels starting Quartz.
        /// </summary>
        private bool mIsStopping = false;
        /// <summary>
        /// Passed to the server with each remote-execution fetch. It stays true until one non-null
        /// list is merged without any per-task error, so a failed merge repeats the start-up
        /// request.
        /// </summary>
        protected bool mIsStartUp = true;
        /// <summary>
        /// Plays the same role for management-task fetches, cleared under the same no-error
        /// condition.
        /// </summary>
        protected bool mIsStartUp_ManagementTask = true;
        /// <summary>
        /// Maps task ID strings to DTORequests awaiting scheduling or deletion. Remote-control
        /// tasks fetched from the server are dispatched without being stored here.
        /// </summary>
        private Hashtable mTaskTable = new Hashtable();
        private NThreadPool mThreadPool;
        /// <summary>
        /// Runs ExecuteUpdateTasks for each item queued by UpdateTasks, so server fetches run off
        /// the event caller's thread.
        /// </summary>
        private TriggeredThreadUsingDelegates updateTasksThread;

        /// <summary>
        /// Wires the update thread to ExecuteUpdateTasks and subscribes to session, XMPP and
        /// check-config events; the thread itself is started in Start.
        /// </summary>
        public RemoteTaskHandler(NThreadPool pThreadPool) {
            mThreadPool = pThreadPool;
            updateTasksThread = new TriggeredThreadUsingDelegates("Remote TH Update Tasks");
            updateTasksThread.Logger = logger;
            updateTasksThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteUpdateTasks);
            StatusMachine.Instance.NewSessionIdReceived += new NewSessionIdReceivedEventHandler(NewSessionIdReceived);
            HttpBindClient.Instance.XmppUpdate += new HttpBindClient.XmppUpdateHandler(OnXmppUpdate);
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += new CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler(OnNewCheckConfigDataReceived);
        }

        /// <summary>
        /// Detaches the session and XMPP handlers from their singletons.
        /// </summary>
        ~RemoteTaskHandler()
        {
            StatusMachine.Instance.NewSessionIdReceived -= new NewSessionIdReceivedEventHandler(NewSessionIdReceived);
            HttpBindClient.Instance.XmppUpdate -= new HttpBindClient.XmppUpdateHandler(OnXmppUpdate);
        }

        /// <summary>
        /// Only ManagementTask entries trigger work, and a list naming it twice queues two updates.
        /// The isXMPP flag is queued along, but UpdateManagementTasks does not use it.
        /// </summary>
        private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, bool isXMPP) {
            if (logger.IsInfoEnabled) {
                logger.Info("OnNewCheckConfigDataReceived - begin");
            }

            foreach (CheckConfigAdapter.ConfigType configType in configTypes) {
                switch (configType) {
                    case CheckConfigAdapter.ConfigType.ManagementTask:
                        UpdateTasks(RemoteTaskHandler.RealtimeTaskType.ManagementTask, isXMPP);
                        break;
                }
            }

            if (logger.IsInfoEnabled) {
                logger.Info("OnNewCheckConfigDataReceived - end");
            }
        }

        /// <summary>
        /// Walks a snapshot of the table under its lock. Flagged deletions are removed from the
        /// table and from Quartz, then cleaned up. Remote-control tasks not already being scanned
        /// go to a worker thread, and other such tasks are handed to Quartz, leaving the table only
        /// if that add succeeds. A task whose add fails stays and is tried again on the next call.
        /// </summary>
        public void ProcessTasks() {
            lock (mTaskTable) {
                // Copying to an array lets the loop remove entries from mTaskTable without
                // breaking the enumeration.
                DTORequest[] taskArray = new DTORequest[mTaskTable.Values.Count];
                mTaskTable.Values.CopyTo(taskArray, 0);

                foreach (DTORequest taskRequest in taskArray) {
                    try {
                        int taskID = taskRequest.TaskID;
                        if (taskRequest.isFlaggedForDeletion()) {
                            try {
                                // Removal from the table comes first, so if the Quartz removal or
                                // clean-up then throws, the catch logs it and the task is not seen
                                // again.
                                DTORequest requestToRemove = (DTORequest)mTaskTable[taskID.ToString()];
                                mTaskTable.Remove(taskID.ToString());
                                QSchedulerUtil.RemoveTaskFromQSchedule(taskRequest, Keys.Q_REMOTEEXECUTION_TASK);
                                TaskCleanUp(requestToRemove);
                                continue;
                            } catch (Exception ex) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("TaskiD: {0}, Failed to remove invalid execution task from queue. Exception: {1} ", taskID, ex);
                                }
                                continue;
                            }
                        }

                        //Has this task been scan since the last start-up message, if not scan
                        if (!taskRequest.ScanInProgress()) {
                            // Execute remote control task immediately
                            if (ExecuteImmediate(taskRequest)) {
                                SendToNWorkerThread(taskRequest, "ProcessTasks()");
                            } else if (QSchedulerUtil.AddTask2QSchedule(taskRequest, Keys.Q_REMOTEEXECUTION_TASK)) {
                                //Add the task to the QScheduler
                                //If the task is successfully added, remove it from the task list, becomes the responsibiltiy of QScheduler
                                mTaskTable.Remove(taskID.ToString());
                            }
                        }

                    } catch (Exception ex) {
                        // Clearing the scan flag after any exception lets the next ProcessTasks
                        // call try this task again.
                        taskRequest.setScanStatus(false);
                        if (logger.IsErrorEnabled) {
                            logger.Error(ex, ex);
                        }
                    }
                }
                taskArray = null;
            }
        }

        /// <summary>
        /// True when the task's RemoteExecutionType parameter equals "remotecontrol" ignoring case
        /// and the task has at least one schedule. The loop returns on its first pass, so an empty
        /// Schedules collection always gives false. A missing parameter makes Equals throw, which
        /// each caller catches.
        /// </summary>
        private bool ExecuteImmediate(DTORequest request) {
            foreach (DTO_Request_Schedule currSchedule in request.Schedules) {
                if (((String)request.getTaskParameter()["RemoteExecutionType"]).Equals("remotecontrol", StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only a SOAP session during Startup or SyncFailure triggers a refresh of both task lists;
        /// other sessions are only logged.
        /// </summary>
        private void NewSessionIdReceived(object sender, ServerProxyType ProxyType) {
            if (logger.IsInfoEnabled) {
                logger.InfoFormat("NewSessionIdRecieved: StatusMachine.Instance.Status={0}, ProxyType={1}",
                    StatusMachine.Instance.Status.ToString(), ProxyType.ToString());
            }
            if ((StatusMachine.Instance.Status == AgentStatus.Startup) || (StatusMachine.Instance.Status == AgentStatus.SyncFailure)) {
                if (ProxyType == ServerProxyType.SOAP) {
                    UpdateTasks(RealtimeTaskType.All, false);
                }
            }
        }

        /// <summary>
        /// Starts the update thread, then runs StartQuartzScheduler on the caller's thread, which
        /// can block for the configured start delay. Any exception is logged and rethrown.
        /// </summary>
        public void Start() {
            if (logger.IsWarnEnabled) {
                logger.Warn("TaskHandler.Start() begin");
            }
            try {
                updateTasksThread.Start();
                StartQuartzScheduler();
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.Error("Failed starting the RemoteTaskHandler's ThriggeredThreadUsingDelegates: " + ex);
                }
                throw;
            }
            if (logger.IsWarnEnabled) {
                logger.Warn("TaskHandler.Start() end");
            }
        }

        /// <summary>
        /// mIsStopping is set first, so a Start still in the delay loop gives up within one
        /// 10-second step.
        /// </summary>
        public void Stop() {
            if (logger.IsWarnEnabled) {
                logger.Warn("TaskHandler.Stop() begin");
            }
            mIsStopping = true;
            updateTasksThread.Stop();
            StopQuartzScheduler();
            if (logger.IsWarnEnabled) {
                logger.Warn("TaskHandler.Stop() end");
            }
        }

        public void UpdateTasks(RealtimeTaskType taskType, bool isXmpp) {
            if (logger.IsInfoEnabled) {
                logger.InfoFormat("UpdateTasks(taskType={0}, isXmpp={1}) : Begin", taskType.ToString(), isXmpp.ToString());
            }
            // The two values travel as an object array that ExecuteUpdateTasks unpacks on the
            // update thread.
            updateTasksThread.Enqueue(new Object[] { taskType, isXmpp });
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("RemoteTaskHandler.updateTasks(taskType={0}, isXmpp={1}) : End", taskType.ToString(), isXmpp.ToString());
            }
        }

        /// <summary>
        /// Unpacks the queued array, falling back to All and false when an element is missing or of
        /// the wrong type. It then runs the matching refreshes, remote execution before management
        /// when both apply.
        /// </summary>
        private void ExecuteUpdateTasks(Object arg) {
            Object[] args = (Object[])arg;
            RealtimeTaskType taskType;
            try {
                taskType = (RealtimeTaskType)args[0];
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.Error("Error getting the taskType argument in ExecuteUpdateTasks(...): " + ex);
                }
                taskType = RealtimeTaskType.All;
            }

            bool isXmpp;
            try {
                isXmpp = (bool)args[1];
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.Error("Error getting the isXmpp argument in ExecuteUpdateTasks(...): " + ex);
                }
                isXmpp = false;
            }

            if (logger.IsInfoEnabled) {
                logger.InfoFormat("ExecuteUpdateTasks(taskType={0}, isXmpp={1}) : Begin", taskType.ToString(), isXmpp.ToString());
            }

            if ((taskType == RealtimeTaskType.RemoteExecutionTask) || (taskType == RealtimeTaskType.All)) {
                UpdateRemoteExecutionTasks(isXmpp);
            }

            if ((taskType == RealtimeTaskType.ManagementTask) || (taskType == RealtimeTaskType.All)) {
                UpdateManagementTasks();
            }

            if (logger.IsDebugEnabled) {
                logger.Debug("RemoteTaskHandler.ExecuteUpdateTasks : End");
            }
        }

        /*
        * Contact server for flagged tasks using either XMPP (Quick) or SOAP (Slow)
        */
        private void UpdateRemoteExecutionTasks(bool isXmpp) {
            if (logger.IsInfoEnabled) {
                logger.Info("UpdateRemoteExecutionTasks - begin");
            }
            ServerProxy proxy = ServerProxy.Instance;
            // mIsStartUp tells the server whether this is the first fetch since start-up. A null
            // list changes nothing and leaves the flag set.
            T_RemoteExecutionTask[] remoteExecutionTasks = proxy.getRemoteExecutionTaskList(mIsStartUp, isXmpp); 
            bool hasError = false; 

            if (remoteExecutionTasks != null) {
                lock (mTaskTable) {
                    foreach (T_RemoteExecutionTask tRemoteExecutionTask in remoteExecutionTasks) {
                        String currId = tRemoteExecutionTask.RemoteExecutionTaskID.ToString(); 
                        try {
                            // Each entry is converted separately; a failure is logged and sets
                            // hasError without stopping the remaining entries.
                            DTORequest RemoteExecutionTask = DTORequestBuilder.BuildRemoteTaskRequest(tRemoteExecutionTask as T_RemoteExecutionTask2);
                            String taskID = RemoteExecutionTask.TaskID.ToString();
                            if (logger.IsInfoEnabled) {
                                logger.Info("Received a Remote task: " + taskID); 
                            }
                            String taskStatus = (String)RemoteExecutionTask.getTaskParameter()["Status"];
                            // A deleted task already in the table is removed and cleaned up at
                            // once. One not in the table is stored flagged, so ProcessTasks later
                            // removes it from Quartz and cleans it up.
                            if (taskStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase)) {
                                DTORequest requestToRemove = (DTORequest)mTaskTable[taskID];
                                if (requestToRemove != null) {
                                    mTaskTable.Remove(taskID);
                                    TaskCleanUp(requestToRemove);
                                    if (logger.IsInfoEnabled) {
                                        logger.InfoFormat("Delete status received for TaskID: {0}  and it has been DELETED.", taskID);
                                    }
                                } else {
                                    RemoteExecutionTask.setFlaggedForDeletion(true);
                                    mTaskTable[taskID] = RemoteExecutionTask;
                                }
                                continue;  //move on to the next item in remoteExecutionTasks
                            }
                            
                            if (ExecuteImmediate(RemoteExecutionTask)) {
                                SendToNWorkerThread(RemoteExecutionTask, "ExecuteImmediate()");
                            } else {
                                // Storing by ID replaces any earlier entry for the same task ID.
                                mTaskTable[taskID] = RemoteExecutionTask;
                            }
                        } catch (Exception ex) {
                            if (logger.IsErrorEnabled) {
                                logger.Error("Failed to add remote exe task: " + currId);
                            }
                            if (logger.IsErrorEnabled) {
                                logger.Error(ex);
                            }
                            hasError = true;
                        }
                    }
                }
                if (!hasError) {
                    mIsStartUp = false;
                }
            }

            if (logger.IsInfoEnabled) {
                logger.Info("UpdateRemoteExecutionTasks - end");
            }
        }

        /// <summary>
        /// Hands the request to one worker from the pool. If the pool returns none or the worker
        /// refuses it, the request is only logged as a warning and is not requeued here.
        /// </summary>
        private void SendToNWorkerThread(DTORequest request, String CallerName) {
            if (logger.IsInfoEnabled) {
                logger.InfoFormat("TaskID:{0} : {1}, Requesting thread to scan Remote Control.", request.TaskID, CallerName);
            }
            NWorkerThread dispatcher = mThreadPool.getWorkerThread();
            bool isDispatched = false;
            if (dispatcher != null) {
                isDispatched = dispatcher.ProcessRequest(request);
            }
            if (!isDispatched) {
                logger.WarnFormat("TaskID:{0} : {1}, All Remote exe threads are busy, failed to scan task.", request.TaskID, CallerName);
            }
        }

        /// <summary>
        /// Performs the same merge as UpdateRemoteExecutionTasks for management tasks. The
        /// difference is that a deleted task found in the table is removed without TaskCleanUp.
        /// </summary>
        private void UpdateManagementTasks() {
            if (logger.IsInfoEnabled) {
                logger.Info("UpdateManagementTasks - begin");
            }

            ServerProxy proxy = ServerProxy.Instance;
            bool hasError = false;
            T_ManagementTask[] managementTasks = proxy.GetManagementTasks(mIsStartUp_ManagementTask);
            if (managementTasks != null) {
                lock (mTaskTable) {
                    foreach (T_ManagementTask tRemoteExecutionTask in managementTasks) {
                        String currId = tRemoteExecutionTask.TaskID.ToString();
                        try {                        
                            DTORequest RemoteExecutionTask = new DTORequest(); 
                            RemoteExecutionTask = DTORequestBuilder.BuildManagementTaskRequest(tRemoteExecutionTask);

                            String taskID = RemoteExecutionTask.TaskID.ToString();

                            String taskStatus = (String)RemoteExecutionTask.getTaskParameter()["Status"];
                            if (taskStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase)) {
                                DTORequest requestToRemove = (DTORequest)mTaskTable[taskID];
                                if (requestToRemove != null) {
                                    mTaskTable.Remove(taskID);
                                    if (logger.IsInfoEnabled) {
                                        logger.InfoFormat("Delete status received for TaskID: {0}  and it has been DELETED.", taskID);
                                    }
                                } else {
                                    RemoteExecutionTask.setFlaggedForDeletion(true);
                                    mTaskTable[taskID] = RemoteExecutionTask;
                                }
                            } else if (ExecuteImmediate(RemoteExecutionTask)) {
                                SendToNWorkerThread(RemoteExecutionTask, "UpdateManagementTasks.ExecuteImmediate()");
                            } else {
                                mTaskTable[taskID] = RemoteExecutionTask;
                            }
                        } catch (Exception ex) {

                            if (logger.IsErrorEnabled) {
                                logger.Error("Failed to add remote exe task: " + currId);
                            }

                            if (logger.IsErrorEnabled) {
                                logger.Error(ex);
                            }

                            hasError = true;
                        }
                    }
                }
                if (!hasError) {
                    mIsStartUp_ManagementTask = false;
                }
            }
            if (logger.IsDebugEnabled) {
                logger.Debug("UpdateManagementTasks - end");
            }
        }

        /// <summary>
        /// Resolves the task's module through InstanceFactory, which loads or downloads the DLL on
        /// first use, and passes the request to that module's CleanUp.
        /// </summary>
        private void TaskCleanUp(DTORequest taskParameter) {
            Hashtable paramObject = taskParameter.getTaskParameter();
            int taskId = taskParameter.TaskID;
            String ImplementationClass = taskParameter.ImplementationClassName;
            NBaseModule moduleInstance = InstanceFactory.GetInstanceOfClass(taskParameter.DLLName, ImplementationClass);
            moduleInstance.CleanUp(taskParameter);
        }

        /// <summary>
        /// Returns the live table, not a copy, so readers should lock on it as this class does.
        /// </summary>
        public Hashtable GetTaskTable() {
            return mTaskTable;
        }

        private void OnXmppUpdate(String xmppMsg) {
            try {
                // Uses a plain substring test: any message containing messageid 2 triggers a
                // remote-execution refresh marked as XMPP. A null message throws into the catch
                // below.
                if (xmppMsg.IndexOf("<messageid>2</messageid>") != -1) {
                    if (logger.IsInfoEnabled) {
                        logger.Info("Received a XmppUpdate for RemoteExecution");
                    }
                    UpdateTasks(RealtimeTaskType.RemoteExecutionTask, true);
                }
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.Error("Caught exception in onXmppUpdate(): " + ex);
                }
            }
        }

        /*
        * Starts the Quartz scheduler after the configured start delay, unless stopping
        */
        private void StartQuartzScheduler() {
            QJobListener qListener = new QJobListener();
            TimeSpan jobRunTime = new TimeSpan(0, 0, 10);
            qListener.NewTriggerReceived +=new QJobListener.NewTriggerReceivedEventHandler(UpdateFromQTrigger);
            logger.WarnFormat("StartQuartzScheduler: RemoteTaskHandlerStartDelayMinutes = {0}", ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes);
            if (ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes > 0) {
                // For example, a 3-minute delay gives 180000 - 10000 = 170000 ms. That is waited
                // as 17 sleeps of 10000 ms, with mIsStopping checked before each, so a stop is
                // noticed within 10 seconds.
                int millisecondsToWaitInSteps = ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes * 60000 - 10000;
                int waitStep = 10000;
                // Break up the waiting time into shorter steps so we can shutdown faster if we are starting up but then quickly stopped.
                for (int milliSecondsWaited = millisecondsToWaitInSteps; (milliSecondsWaited > 0) && !mIsStopping; milliSecondsWaited -= waitStep) {
                    Thread.Sleep(waitStep);
                }
            }
            // A stop during the delay leaves Quartz unstarted.
            if (!mIsStopping) {
                QuartzExtended.Instance.StartSchedular(qListener, jobRunTime);
            }
        }

        /// <summary>
        /// Called by the Quartz listener when a job fires. A string request naming one of the three
        /// patch jobs goes to PatchManager with the next fire time. Otherwise the job data must
        /// hold a DTORequest, whose trigger group is paused before the request is sent to a worker
        /// thread.
        /// </summary>
        private void UpdateFromQTrigger(JobExecutionContext Context) {
            String request = Context.JobDetail.JobDataMap["request"] as String;
            if (request != null) {
                if (string.CompareOrdinal(request, "PatchDetection") == 0 || 
                        string.CompareOrdinal(request, "PatchInstall") == 0 ||
                        string.CompareOrdinal(request, "PatchNotification") == 0) {
                    //If PatchTask then notify PatchManager
                    PatchManager.PatchManager.Instance.OnQuartzTrigger(request, Context.NextFireTimeUtc);
                    return;
                }
            }
             
            DTORequest taskRequest = Context.JobDetail.JobDataMap["request"] as DTORequest;
            if (taskRequest == null) {
                if (logger.IsWarnEnabled) {
                    logger.Warn("UpdateFromQTrigger: Empty DTORequest received from Schedule Trigger");
                }
                return;
            }
            // While the group, named after the job, is paused, Quartz does not fire its triggers;
            // nothing in this method resumes it.
            Context.Scheduler.PauseTriggerGroup(Context.JobDetail.Name);
            if (logger.IsWarnEnabled) {
                logger.WarnFormat("Received a Remote task from QScheduler. TaskID:{0}", taskRequest.TaskID);
            }
            SendToNWorkerThread(taskRequest, "UpdateFromQTrigger()");
        }

        private void StopQuartzScheduler() {
            QuartzExtended.Instance.StopSchedular(false);
        }

        /// <summary>
        /// Maps each job in the remote-execution Quartz group to its next fire time, as reported by
        /// QuartzExtended.
        /// </summary>
        public Dictionary<String, DateTime> GetNextExecutionTime() {
            return QuartzExtended.Instance.GetAllJobsNextScanTime(Keys.Q_REMOTEEXECUTION_TASK);
        }
    }
}
