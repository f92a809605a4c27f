/*
 * Runs a WSUS server cleanup as a remote-execution task and reports its status back through the
 * agent's result queue. Execute starts LaunchCleanUp on a new thread and polls the Inprogress
 * flag. LaunchCleanUp uses the static Locked flag and _sync lock so that cleanups from different
 * instances don't overlap. LaunchCleanUpHelper reads the task's string flags, checks that the
 * server reports Ready, and runs the cleanup. Progress callbacks, the final summary and failures
 * all go through Submitresult, which wraps one device result in a DTOResponse and enqueues it on
 * the DataSender singleton.
 */
namespace WSUSModule
{
    using System;
    using System.Threading;
    using dradaria.agent.framework;
    using dradaria.agent.framework.rpc;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    using Microsoft.UpdateServices.Administration;
    using WSUSManager;

    public class WSUSCleanupTask : NBaseModule
    {
        public WSUSCleanupTask()
        {
        }

        /// <summary>
        /// Task ID of the latest request, set by both Execute and LaunchCleanUpHelper; it is the
        /// fallback ID in error reports when InProgressTaskID is still 0.
        /// </summary>
        private int TaskID;

        /// <summary>
        /// ID stamped on progress, completion and busy reports; it is set once the helper starts
        /// working.
        /// </summary>
        private int InProgressTaskID;

        /// <summary>
        /// Set by the worker thread while the helper runs and cleared in its finally block; Execute
        /// polls it to decide how long to wait.
        /// </summary>
        private bool Inprogress;

        /// <summary>
        /// Static, so the lock is shared by every WSUSCleanupTask instance in the process rather
        /// than per object.
        /// </summary>
        private static Object _sync=new Object();

        /// <summary>
        /// Static guard read before taking _sync, so a second request is rejected with a failed
        /// result instead of queuing behind the running cleanup.
        /// </summary>
        private static bool Locked=false;

        /// <summary>
        /// Always returns null; the real outcome reaches the server only through the results that
        /// Submitresult enqueues, either from here on a launch failure or from the worker thread.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            DateTime startTime = DateTime.Now;
            Thread thread = new Thread(new ParameterizedThreadStart(this.LaunchCleanUp));
            try
            {
                this.TaskID = taskParameter.TaskID;
                if (Logger.IsInfoEnabled) Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask task received.", taskParameter.TaskID);

                // The worker receives the whole request object and casts it back to DTORequest
                // itself.
                thread.Start(taskParameter);

                // Sleeps in 10-second steps while Inprogress is true; once the worker's finally
                // block clears it, Execute returns after at most one more sleep.
                while (Inprogress)
                {

                    Thread.Sleep(10000);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("Task ID = {0}, Execute: Failed with error :: {1}.",
                        TaskID, ex);
                DateTime finishTime = DateTime.Now;
                // Only failures before or during the thread launch arrive here; exceptions inside
                // the cleanup are caught and reported by LaunchCleanUpHelper.
                Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED,
                ex.Message, TaskID, startTime, finishTime);
            }
            return null;
        }

        private void LaunchCleanUp(Object TaskParam)
        {
            //Ensuring no 2 WSUSCleanup can run at the same time
            if (Locked)
            {
                DTORequest taskparams = (DTORequest)TaskParam;
                if (Logger.IsWarnEnabled) Logger.WarnFormat("Task ID = {0}, Another cleanup task is already running. Not doing clean for this task", taskparams.TaskID);
                // Start and finish time are both "now" because no work was done for this request.
                Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED, "Another cleanup task is already running", taskparams.TaskID, DateTime.Now, DateTime.Now);
                return;
            }

            // Locked is set inside the lock and cleared in finally, so an exception in the helper
            // cannot leave later requests rejected forever.
            lock (_sync)
            {
                try
                {
                    Locked = true;
                    this.LaunchCleanUpHelper(TaskParam);
                }
                finally
                {
                    Locked = false;
                }
            }
        }

        private void LaunchCleanUpHelper(Object TaskParams)
        {
            // Captured before parsing so the reported duration includes connecting to the server
            // and the cleanup itself.
            DateTime startTime = DateTime.Now;
            DTORequest taskparams = (DTORequest)TaskParams;
            TaskID = taskparams.TaskID;
            try
            {
                DateTime finishTime;
                try
                {
                    this.Inprogress = true;
                    InProgressTaskID = taskparams.TaskID;
                    CleanupScope cleanupScope = new CleanupScope();
                    // Every flag below must be present as the string form of a bool; bool.Parse
                    // ignores case, but a missing key (null) or any other text throws, and the
                    // outer catch turns that into a "Caught Exception" failure.
                    System.Collections.Hashtable hashtable = taskparams.getTaskParameter();

                    /// Indicates whether to clean up obsolete computers. Obsolete computers
                    /// are computers that have not contacted the server for at least 30 days.
                    cleanupScope.CleanupObsoleteComputers = bool.Parse((string)hashtable["cleanupObsoleteComputers"]);

                    /// Indicates whether to clean up obsolete updates. Obsolete updates are
                    /// updates without any computer, update, or downstream server dependencies.
                    cleanupScope.CleanupObsoleteUpdates = bool.Parse((string)hashtable["cleanupObsoleteUpdates"]);

                    /// Indicates whether to clean up obsolete content files. Unneeded content
                    /// files are content files that are not required for any active update.
                    cleanupScope.CleanupUnneededContentFiles = bool.Parse((string)hashtable["cleanupUnneededContentFiles"]);

                    /// Indicates whether to decline updates that are expired. IUpdateServer.IsUpdateExpired
                    /// is used to find out if an update is expired.
                    cleanupScope.DeclineExpiredUpdates = bool.Parse((string)hashtable["declineExpiredUpdates"]);

                    /// Indicates whether to decline updates that are superseded and where their update revision
                    /// level is greater than a specified threshold.
                    cleanupScope.DeclineSupersededUpdates = bool.Parse((string)hashtable["declineSupersededUpdates"]);
                    // Always on, whatever the task parameters say.
                    cleanupScope.CompressUpdates = true;

                    //Create instance of IUpdateServer.
                    IUpdateServer updateServer = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);

                    //Get IUpdateServerConfiguration object from IUpdateServer.
                    IUpdateServerConfiguration existingConfiguration = null;
                    // Any connection or configuration error from here on is caught below and
                    // reported as a failed task.
                    existingConfiguration = updateServer.GetConfiguration();

                    //Check update server state - ready for cleanup
                    UpdateServerConfigurationState existingConstate = existingConfiguration.GetUpdateServerConfigurationState();

                    if (Logger.IsInfoEnabled) Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask: Parameters received," +
                        "CleanupObsoleteComputers={1}, CleanupObsoleteUpdates={2}, CleanupUnneededContentFiles={3}, " +
                        "DeclineExpiredUpdates={4}, DeclineSupersededUpdates={5}", TaskID,
                        cleanupScope.CleanupObsoleteComputers, cleanupScope.CleanupObsoleteUpdates,
                        cleanupScope.CleanupUnneededContentFiles, cleanupScope.DeclineExpiredUpdates,
                        cleanupScope.DeclineSupersededUpdates);

                    // Cleanup runs only in the Ready state; any other state is reported as busy,
                    // and nothing is retried.
                    if (existingConstate == Microsoft.UpdateServices.Administration.UpdateServerConfigurationState.Ready)
                    {
                        // Get a CleanupManager instance for public API operations
                        ICleanupManager cleanupManager = updateServer.GetCleanupManager();
                        // Add an event handler on the progress callback method.
                        cleanupManager.ProgressHandler += new CleanupProgressEventHandler(CheckCleanupProgress);

                        // Call PerformCleanup
                        CleanupResults cleanupResults = cleanupManager.PerformCleanup(cleanupScope);

                        // PerformCleanup returns only when the cleanup has finished, so this
                        // summary reflects the finished run, and progress events have already been
                        // submitted along the way.
                        String finalResult = GetCleanupResultString(cleanupResults);

                        finishTime = DateTime.Now;
                        // Reported under InProgressTaskID so the final status matches the ID used
                        // by the progress reports.
                        Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED,
                            finalResult, InProgressTaskID, startTime, finishTime);

                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask: Completed. FinalResult: {1}"
                            , InProgressTaskID, finalResult);
                    }
                    else
                    {
                        String message = "WSUS server is not ready for cleanup(Busy).";
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Task ID = {0}, LaunchCleanUp: {1}", InProgressTaskID, message);
                        // The three-argument overload stamps start and finish with the same
                        // current time.
                        Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED,
                            message, InProgressTaskID);
                    }
                }
                catch (Exception ex)
                {
                    // Falls back to TaskID when InProgressTaskID is 0, so the error is still tied
                    // to a request.
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat
                        ("Task ID = {0}, WSUSCleanupTask: Failed with error :: {1}.",
                        ((InProgressTaskID == 0) ? (TaskID) : (InProgressTaskID)), ex);
                    finishTime = DateTime.Now;
                    Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED,
                        "Caught Exception", InProgressTaskID == 0 ? TaskID : InProgressTaskID, startTime, finishTime);
                }
            }
            finally
            {
                // Clearing the flag here lets Execute's polling loop finish on success, on a busy
                // server and on exceptions alike.
                Inprogress = false;
            }
        }

        /// <summary>
        /// Runs on the cleanup call's thread for each progress event; each event is logged and sent
        /// as its own in-progress result carrying the event's ProgressInfo text.
        /// </summary>
        private void CheckCleanupProgress(Object sender, CleanupEventArgs e)
        {

            if (Logger.IsInfoEnabled) Logger.InfoFormat
                ("Task ID = {0}, WSUSCleanupTask: InProgress :: {1}.", InProgressTaskID, e.ProgressInfo);

            Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS,
                e.ProgressInfo, InProgressTaskID);
        }

        /// <summary>
        /// Convenience overload for reports with no real duration; start and finish are both the
        /// current time.
        /// </summary>
        private void Submitresult(String ResponseState, string ErrorMsg, int TaskID)
        {
            DateTime startTime = DateTime.Now;
            DateTime finishTime = DateTime.Now;
            Submitresult(ResponseState, ErrorMsg, TaskID, startTime, finishTime);
        }

        /// <summary>
        /// Builds a single-device result whose status and return code depend on ResponseState; a
        /// state that matches none of the four branches still enqueues a result, but with no Status
        /// and no device results.
        /// </summary>
        private void Submitresult(String ResponseState, string ErrorMsg, int TaskID,
                       DateTime startTime, DateTime finishTime)
        {
            T_RemoteExecutionTaskResult task_result = new T_RemoteExecutionTaskResult();
            task_result.RemoteExecutionTaskID = TaskID;
            System.Collections.ArrayList results_list;

            T_ActivityResult3 results;
            // In-progress reports carry no timestamps, and an empty or null message sends the
            // status with no device result at all.
            if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS))
            {
                task_result.Status = ResponseState;
                {
                    if (!String.IsNullOrEmpty(ErrorMsg))
                    {
                        results_list = new System.Collections.ArrayList();

                        results = new T_ActivityResult3();
                        results.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;

                        results.Message = ErrorMsg;
                        results.Status = RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS;
                        results.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE;

                        results_list.Add(results);
                        // Always true after the Add above; the array holds exactly one entry.
                        if (results_list.Count > 0)
                        {
                            task_result.DeviceResults = (T_ActivityResult[])results_list.ToArray(typeof(T_ActivityResult));
                        }
                    }
                }
            }
            else if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED))
            {
                task_result.Status = ResponseState;
                results_list = new System.Collections.ArrayList();

                results = new T_ActivityResult3();
                results.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                results.Status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
                results.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE;
                results.Message = ErrorMsg;
                // Times are converted to UTC only for completed and failed results.
                results.start_time = startTime.ToUniversalTime();
                results.finish_time = finishTime.ToUniversalTime();

                results_list.Add(results);
                if (results_list.Count > 0)
                {
                    task_result.DeviceResults = (T_ActivityResult[])results_list.ToArray(typeof(T_ActivityResult));
                }
            }
            else if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED))
            {
                task_result.Status = ResponseState;
                results_list = new System.Collections.ArrayList();

                results = new T_ActivityResult3();
                results.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                results.Status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
                results.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE;
                results.Message = ErrorMsg;
                results.start_time = startTime.ToUniversalTime();
                results.finish_time = finishTime.ToUniversalTime();

                results_list.Add(results);
                if (results_list.Count > 0)
                {
                    task_result.DeviceResults = (T_ActivityResult[])results_list.ToArray(typeof(T_ActivityResult));
                }
            }
            else if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_SCHEDULED))
            {
                task_result.Status = ResponseState;
                results_list = new System.Collections.ArrayList();

                // Scheduled results use the plain T_ActivityResult with no return code and no
                // times.
                T_ActivityResult result = new T_ActivityResult();
                result.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                result.Status = RemoteExecutionTaskKeys.T_ACTIVITY_SCHEDULED;
                result.Message = ErrorMsg;
                results_list.Add(result);
                if (results_list.Count > 0)
                {
                    task_result.DeviceResults = (T_ActivityResult[])results_list.ToArray(typeof(T_ActivityResult));
                }
            }
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            list.Add(task_result);
            DTOResponse taskresponse = new DTOResponse(
            (T_RemoteExecutionTaskResult[])list.ToArray(typeof(T_RemoteExecutionTaskResult)), TaskID);
            // Queued for sending rather than sent here, so this method doesn't wait for the
            // server.
            DataSender.getInstance().EnqueueForSubmit(taskresponse, TaskID);
        }

        /// <summary>
        /// Builds the summary sent with a completed task, placing the separator in {0} before every
        /// field after the first; for example, freeing 1024 with 3 expired updates gives "Disk
        /// Space Freed = 1024 $$$$$Expired Updates Declined = 3 ...".
        /// </summary>
        private String GetCleanupResultString(CleanupResults cleanupResults)
        {
            String finalResult = "";
            try
            {
                finalResult = string.Format(
                 "Disk Space Freed = {1} " +
                 "{0}Expired Updates Declined = {2} " +
                 "{0}Obsolete Computers Deleted = {3} " +
                 "{0}Obsolete Updates Deleted = {4} " +
                 "{0}Superseded Updates Declined = {5} " +
                 "{0}Updates Compressed = {6}",
                 "$$$$$",
                 cleanupResults.DiskSpaceFreed.ToString(),
                 cleanupResults.ExpiredUpdatesDeclined.ToString(),
                 cleanupResults.ObsoleteComputersDeleted.ToString(),
                 cleanupResults.ObsoleteUpdatesDeleted.ToString(),
                 cleanupResults.SupersededUpdatesDeclined.ToString(),
                 cleanupResults.UpdatesCompressed.ToString());
            }
            catch (Exception ex)
            {
                // On any error, such as a null cleanupResults, the error is logged and the
                // completed result carries an empty message.
                if (Logger.IsErrorEnabled) Logger.ErrorFormat
                    ("Task ID = {0}, WSUSCleanupTask: Not able to process the Cleanup results. Exception :: {1}.",
                    TaskID, ex);
            }
            return finalResult;
        }
    }
}
