/*
 * Runs a backup manager (D2D) task on the agent and reports its progress and final result. Execute
 * parses the task parameters. Launch then takes the first account and the URI of the single target
 * and calls ConstructBackupManagerExecutionInfo, a hook that subclasses override.
 * ExecuteBackupManagerTask first checks that the D2D client answers. If a persisted record with
 * this task ID exists, it resumes monitoring that job. Otherwise it validates and submits a new
 * job, persists a record, and polls it every 15 minutes until a final status arrives. The record
 * is kept when the agent drains, so monitoring can pick the job up again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Configuration;
using dradaria.agent.IntegratedBackupMaintenance;
using dradaria.agent.IntegratedBackupD2DClient;
using System.Threading;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.module.RemoteExecutionModule.D2DManagementTask
{
    public class BackupManagerBase : RemoteExecutionBase
    {
        #region Constants
        /// <summary>
        /// Status text that the monitor loop treats as a final failure, reported with
        /// UNKNOWN_STATUS_ERROR_MESSAGE.
        /// </summary>
        private const string UNKNOWN = "Unknown";
        private const string UNKNOWN_STATUS_ERROR_MESSAGE = "Job status is unknown.";
        /// <summary>
        /// Base name of the temporary output file. The task ID is appended, so task 42 gets
        /// "D2DManagerTaskOutputFile-42" and concurrent tasks never share a name.
        /// </summary>
        private const string TEMP_D2D_OUTPUT_FILE = "D2DManagerTaskOutputFile";
        #endregion

        #region Member variables

        /// <summary>
        /// Static, so a single lock is shared by every instance; it serializes
        /// SetLimittedOutputAndZippedFile across all running tasks.
        /// </summary>
        public static object lockOutputWriter = new object();
        public AgentLog backupManagerLogger;
        /// <summary>
        /// Set by Launch from the target; copied into the reported task info and into the persisted
        /// record as DeviceURI.
        /// </summary>
        public string m_targetURI = string.Empty;

        /// <summary>
        /// Captured at construction and reported as the start time; persisted as Ticks, and
        /// replaced by the persisted value when an already running job is resumed.
        /// </summary>
        public DateTime backupManagerTaskStartTime;

        public string m_taskDomainAndUserNameUsedByTask;
        /// <summary>
        /// Both limits come from the task parameters in ParseParameter and are copied onto every
        /// RemoteExecutionTaskInfo built here.
        /// </summary>
        public int m_resultsOutputLimitSize;
        /// <summary>
        /// Also passed as the size limit when the output file is zipped in
        /// SetLimittedOutputAndZippedFile.
        /// </summary>
        public int m_resultsOutputFileUncompressedLimitSize;
        #endregion

        public BackupManagerBase()
        {
            backupManagerLogger = new AgentLog(log4net.LogManager.GetLogger(typeof(BackupManagerBase)));
            this.backupManagerTaskStartTime = DateTime.Now;
            this.SubmitLimitedAndZipedOutput = true;
        }

        #region overriden functions
        //This function will be overridden by subclasses to parse their own parameters
        protected override void ParseParameter(Hashtable taskParameter)
        {
            // The base parameters are parsed first, then the two output size limits this class
            // adds.
            base.ParseParameter(taskParameter);

            ParseParameter(taskParameter, RESULTS_OUTPUT_LIMIT_SIZE, ref m_resultsOutputLimitSize);
            ParseParameter(taskParameter, RESULTS_OUTPUT_FILE_UNCOMPRESSEDLIMIT_SIZE, ref m_resultsOutputFileUncompressedLimitSize);
        }

        //This function will be overridden by subclasses to return their own task result
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            #region Execute
            if (backupManagerLogger.IsInfoEnabled)
            {
                backupManagerLogger.Info("  ***** STARTING to execute Backup Manager Task. ***** ");
            }
            // Parsing must happen before launching so that the size limits and target fields are
            // set when the task runs.
            ParseParameter(taskParameter);

            // An exception from DoBeforeLaunch or Launch is only logged; DoAfterLaunch still runs
            // and a task result is still generated.
            try
            {
                DoBeforeLaunch();

                // Just make one request to target URL specified through taskparameter
                Launch();
            }
            catch (Exception ex)
            {
                if (backupManagerLogger.IsErrorEnabled)
                {
                    backupManagerLogger.ErrorFormat("Failed to Launch Backup Manager Task: {0}", ex.Message);
                }

            }
            finally
            {
                DoAfterLaunch();
            }

            if (backupManagerLogger.IsInfoEnabled)
            {
                backupManagerLogger.Info("  ***** FINISHED executing Backup Manager Task.  ***** ");
            }

            return GenerateTaskResult();
            #endregion
        }

        protected override void Launch()
        {
            try
            {
                // Only a list with exactly one target is processed; any other count logs an error
                // and breaks, so nothing runs.
                foreach (RemoteExecutionTarget target2 in m_Target2List)
                {
                    // only one target object as the Backup Manager only interacts with it's own agent
                    // invoker will make repeated calls if they want to process multiple devices
                    if (m_Target2List.Count == 1)
                    {
                        // Once the agent has reached QUIESCENCE_DRAIN_COMPLETE, no new backup work
                        // is started.
                        if (StatusMachine.Instance.Status == AgentStatus.QUIESCENCE_DRAIN_COMPLETE)
                        {
                            if (backupManagerLogger.IsErrorEnabled)
                            {
                                backupManagerLogger.ErrorFormat(
                                " *** WARN Backup Manager Task was not executed because agent was in state: {0}",
                                StatusMachine.Instance.Status);
                            }

                            break;
                        }

                        // Only the first task account is used. With no accounts, the credential
                        // fields keep whatever values they already held.
                        if (target2.TaskAccounts.Count > 0)
                        {
                            // m_userName and m_domain_and_user both receive the bare user name
                            // here; the domain is kept separately and combined later by
                            // SelectCredentials.
                            m_userName = m_domain_and_user = target2.TaskAccounts[0].UserName;
                            m_domain = target2.TaskAccounts[0].Domain;
                            m_password = target2.TaskAccounts[0].Password;
                        }

                        m_targetURI = target2.URI;
                        // Hook for subclasses to build their execution info; empty in this class.
                        this.ConstructBackupManagerExecutionInfo();
                    }
                    else
                    {
                        if (backupManagerLogger.IsErrorEnabled)
                        {
                            backupManagerLogger.ErrorFormat(" *** ERROR m_Target2List tad targets {0} where it should have had only a single target. This is because Backup Manater task is allowed to run only on the Agent.", m_Target2List.Count);
                        }
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                if (backupManagerLogger.IsErrorEnabled)
                {
                    backupManagerLogger.ErrorFormat(" *** ERROR: Failed to launch Backup Manager Task: {0}", exception.Message);
                }
            }
        }

        /// <summary>
        /// Empty hooks that subclasses may override; Execute always calls DoAfterLaunch, even after
        /// a failure.
        /// </summary>
        protected override void DoBeforeLaunch()
        {
        }
        protected override void DoAfterLaunch()
        {
        }

        protected virtual void ConstructBackupManagerExecutionInfo()
        {

        }
        #endregion

        #region Backup Manager Task Related Functions
        /// <summary>
        /// Drives one backup job from submission or resumption through to its final result. Every
        /// exit path reports a result through CreateActivityResultData, except the case where
        /// monitoring stopped because of agent drain.
        /// </summary>
        protected virtual void ExecuteBackupManagerTask(BackupManagerTaskExecutionInfo backupManagerTaskExecutionInfo)
        {
            IntegratedBackupD2DManager d2dManager = new IntegratedBackupD2DManager(backupManagerLogger);

            // A 0.0.0 version marks the D2D client as not reachable. Version equality compares
            // major, minor, build and revision, so only an identical three-part 0.0.0 matches.
            Version defaultNullVersion = new Version(0, 0, 0);

            RemoteExecutionTaskInfo remoteExecutionTaskInfo = new RemoteExecutionTaskInfo(backupManagerLogger);
            remoteExecutionTaskInfo.setStartTime(backupManagerTaskStartTime);
            remoteExecutionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
            remoteExecutionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
            remoteExecutionTaskInfo.setTargetIP(m_targetURI);
            remoteExecutionTaskInfo.setUserName(m_taskDomainAndUserNameUsedByTask);
            remoteExecutionTaskInfo.setTaskId(m_taskID);

            // Reports failure AG_ERR_REMO_052 and returns before any persisted record is read or
            // written.
            if (d2dManager.getD2DVersion() == defaultNullVersion)
            {
                PopulateFailedMessage(remoteExecutionTaskInfo, NLocalMsg.Get_Exception_String("AG_ERR_REMO_052"));
                CreateActivityResultData(remoteExecutionTaskInfo);

                if (backupManagerLogger.IsInfoEnabled)
                {
                    backupManagerLogger.InfoFormat(" *** ERROR *** Backup Manager is not accessible. Task was not executed.");
                }
                return;
            }

            Boolean monitorInitiated = false;
            // A record whose RemoteExecutionID equals this task's ID means the job was already
            // submitted, so it is monitored rather than submitted again.
            ArrayList taskStatusList = ManagementTaskMaintenanceConfig.Instance.GetBackupManagerTaskRecords(backupManagerLogger);
            foreach (ManagementTaskMaintenanceConfig.BackupManagerTaskStatusInfo task in taskStatusList)
            {
                if (task.RemoteExecutionID == m_taskID)
                {
                    if (backupManagerLogger.IsInfoEnabled)
                    {
                        backupManagerLogger.InfoFormat("  *** NOTE: Task for ID: {0} is already running persistence monitor will submit results for already running task.", m_taskID);
                    }
                    // Resumes with the persisted monitor ID. JobMonitorID is stored as a string
                    // and converted back here.
                    backupManagerTaskExecutionInfo.backupJobMonitorID = Convert.ToInt32(task.JobMonitorID);
                    // StartTime holds DateTime ticks, written from
                    // backupManagerTaskStartTime.Ticks when the record was created.
                    remoteExecutionTaskInfo.setStartTime(new DateTime(task.StartTime));
                    this.MonitorBackupManagerTaskExecution(d2dManager, backupManagerTaskExecutionInfo, remoteExecutionTaskInfo);
                    // The record is removed once monitoring returns, unless the loop ended because of agent drain.
                    if (StatusMachine.Instance.Status != AgentStatus.QUIESCENCE_DRAIN_COMPLETE)
                    {
                        ManagementTaskMaintenanceConfig.Instance.DeleteBackupManagerTaskRecord(m_taskID, backupManagerLogger);
                    }
                    // Marks the job as handled so the submit path below is skipped.
                    monitorInitiated = true;
                    break;
                }
            }

            if (!monitorInitiated)
            {
                // With backup disabled in configuration, failure AG_ERR_REMO_056 is reported and
                // nothing is submitted.
                if (!IntegratedBackupConfig.Instance.Enabled.Equals(TriState.TrueState))
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsErrorEnabled)
                    {
                        backupManagerLogger.ErrorFormat("Backup Manager Task has *** FAILED ***. Backup Manager is not enabled.");
                    }
                    SubmitBackupManagerIsNotEnabledMessage(remoteExecutionTaskInfo);
                    return;
                }

                BackupManagerTaskResultsInfo results = null;
                try
                {
                    // An in-progress result goes out before validation and another before
                    // submission, so the server sees progress during both steps.
                    remoteExecutionTaskInfo.setDescription("Validating task parameters.");
                    remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS);
                    SubmitInProgresssRemoteExecutionTaskResult(remoteExecutionTaskInfo);
                    List<string> validationErrorsList = d2dManager.validateTaskParams(backupManagerTaskExecutionInfo);

                    // Any validation error replaces submission with validationErrorResponse; its
                    // result goes through the same status check below.
                    if (validationErrorsList.Count > 0)
                    {
                        results = d2dManager.validationErrorResponse(backupManagerTaskExecutionInfo, validationErrorsList);
                    }
                    else
                    {
                        remoteExecutionTaskInfo.setDescription("Completed validating task parameters.");
                        remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS);
                        SubmitInProgresssRemoteExecutionTaskResult(remoteExecutionTaskInfo);
                        results = d2dManager.submitBackupTask(backupManagerTaskExecutionInfo);
                    }
                }
                catch (Exception exception)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsErrorEnabled)
                    {
                        backupManagerLogger.ErrorFormat("Backup Manager Task has *** FAILED *** during submit. Error: {0}", exception.Message);
                    }
                    SubmitBackupJobFailedMessage(remoteExecutionTaskInfo);
                    return;
                }

                // A failed submission is reported at once with its percent text and output; no
                // record is persisted because there is no job to monitor.
                if (results.Status == RemoteExecutionTaskKeys.T_ACTIVITY_FAILED)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
                    {
                        backupManagerLogger.Info("Backup Manager Task has *** FAILED *** during submit. Submitting final result.");
                    }
                    string resultStatus = this.FormatStatusOfTheTaskExecution(results);

                    PopulateFailedMessage(remoteExecutionTaskInfo, resultStatus);

                    this.SetLimittedOutputAndZippedFile(remoteExecutionTaskInfo, results);

                    CreateActivityResultData(remoteExecutionTaskInfo);

                    return;
                }

                // Persisting the job before monitoring lets a later run of this task ID find the
                // record and resume instead of submitting again.
                ManagementTaskMaintenanceConfig.BackupManagerTaskStatusInfo taskStatusInfo = new ManagementTaskMaintenanceConfig.BackupManagerTaskStatusInfo();
                taskStatusInfo.JobMonitorID = Convert.ToString(results.jobMonitorID);
                taskStatusInfo.RemoteExecutionID = m_taskID;
                taskStatusInfo.StartTime = this.backupManagerTaskStartTime.Ticks;
                // Zero is stored because this task has no timeout.
                taskStatusInfo.Timeout = 0; //Backup Manager Task will not have a timeout.
                taskStatusInfo.UserName = m_taskDomainAndUserNameUsedByTask;
                taskStatusInfo.DeviceURI = m_targetURI;

                // The add result is only logged; monitoring proceeds even when the record was not
                // stored.
                bool added = ManagementTaskMaintenanceConfig.Instance.AddBackupManagerTaskRecord(taskStatusInfo, backupManagerLogger);
                if (backupManagerLogger.IsInfoEnabled)
                {
                    if (added)
                    {
                        backupManagerLogger.InfoFormat("Record was added to persistence list for remote execution task ID: {0}", m_taskID);
                    }
                    else
                    {
                        backupManagerLogger.InfoFormat("Record was NOT added to persistence list for remote execution task ID: {0}", m_taskID);
                    }
                }
                // The ID goes through the record's string form so the same conversion is used here
                // as on resume.
                backupManagerTaskExecutionInfo.backupJobMonitorID = Convert.ToInt32(taskStatusInfo.JobMonitorID);
                this.MonitorBackupManagerTaskExecution(d2dManager, backupManagerTaskExecutionInfo, remoteExecutionTaskInfo);

                // The record is kept when the loop stopped because of agent drain, so the job is
                // monitored again after restart.
                if (StatusMachine.Instance.Status == AgentStatus.QUIESCENCE_DRAIN_COMPLETE)
                {
                    return;
                }
                // Deleted only after monitoring returns without drain, which covers success,
                // failure, disabled backup and polling errors alike.
                bool deleted = ManagementTaskMaintenanceConfig.Instance.DeleteBackupManagerTaskRecord(m_taskID, backupManagerLogger);
                if (backupManagerLogger.IsInfoEnabled)
                {
                    if (deleted)
                    {
                        backupManagerLogger.InfoFormat("Record was deleted from persistence list for remote execution task ID: {0}", m_taskID);
                    }
                    else
                    {
                        backupManagerLogger.InfoFormat("Record was NOT deleted from persistence list for remote execution task ID: {0}", m_taskID);
                    }
                }
            }
        }

        /// <summary>
        /// Sets failure AG_ERR_REMO_056 on the task info and sends it as the final result.
        /// </summary>
        private void SubmitBackupManagerIsNotEnabledMessage(RemoteExecutionTaskInfo remoteExecutionTaskInfo)
        {
            PopulateFailedMessage(remoteExecutionTaskInfo, NLocalMsg.Get_Exception_String("AG_ERR_REMO_056"));

            CreateActivityResultData(remoteExecutionTaskInfo);
        }

        /// <summary>
        /// Sets failure AG_ERR_REMO_057 on the task info and sends it as the final result.
        /// </summary>
        private void SubmitBackupJobFailedMessage(RemoteExecutionTaskInfo remoteExecutionTaskInfo)
        {
            PopulateFailedMessage(remoteExecutionTaskInfo, NLocalMsg.Get_Exception_String("AG_ERR_REMO_057"));
            CreateActivityResultData(remoteExecutionTaskInfo);
        }

        /// <summary>
        /// Check the backup manager tasks's status, report if it's still running,
        /// if it's completed it files results and stops.
        /// </summary>
        public virtual void MonitorBackupManagerTaskExecution(IntegratedBackupD2DManager D2DManager, BackupManagerTaskExecutionInfo backupManagerTaskExecutionInfo, RemoteExecutionTaskInfo remoteExecutionTaskInfo)
        {
            if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
            {
                backupManagerLogger.InfoFormat(" *** NOTE Starting to monitor backup manager task execution.");
            }

            string backupManagerResultStatus = string.Empty;
            BackupManagerTaskResultsInfo backupManagerTaskResultsInfo;
            // Only changes the log text of the first in-progress poll. It is cleared inside the
            // IsInfoEnabled block, so with info logging off it stays true.
            bool firstCall = true;
            // Drain is checked only at the top of each pass, so a drain during the 15-minute sleep
            // is noticed after the next wake-up. Exiting for drain sends no final result, and the
            // caller keeps the record.
            while (StatusMachine.Instance.Status != AgentStatus.QUIESCENCE_DRAIN_COMPLETE)
            {
                // Backup being disabled while the job runs ends monitoring with failure
                // AG_ERR_REMO_056.
                if (!IntegratedBackupConfig.Instance.Enabled.Equals(TriState.TrueState))
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsErrorEnabled)
                    {
                        backupManagerLogger.ErrorFormat("Backup Manager Task has *** FAILED ***. Backup Manager is not enabled.");
                    }
                    SubmitBackupManagerIsNotEnabledMessage(remoteExecutionTaskInfo);
                    break;
                }

                try
                {
                    backupManagerLogger.InfoFormat(" Checking status of the task with Monitor ID: {0}", backupManagerTaskExecutionInfo.backupJobMonitorID);
                    // Polls D2D with the job monitor ID, the remote execution ID and the execution
                    // type, using the credentials stored on the execution info.
                    backupManagerTaskResultsInfo = D2DManager.checkRunningTaskStatus(backupManagerTaskExecutionInfo.UserName, backupManagerTaskExecutionInfo.Password, backupManagerTaskExecutionInfo.backupJobMonitorID, backupManagerTaskExecutionInfo.remoteExecutionID, backupManagerTaskExecutionInfo.TaskExecutionType);
                }
                catch (Exception exception)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsErrorEnabled)
                    {
                        backupManagerLogger.ErrorFormat("Backup Manager Task has *** FAILED *** during check running task status. Error: {0}", exception.Message);
                    }
                    this.SubmitBackupJobFailedMessage(remoteExecutionTaskInfo);
                    break;
                }

                // In progress: the percent text is sent as an interim result and the loop falls
                // through to the sleep below.
                if (backupManagerTaskResultsInfo.Status == RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
                    {
                        if (firstCall)
                        {
                            backupManagerLogger.InfoFormat("Backup Manager Task started. Submitting In Progress result.");
                            firstCall = false;
                        }
                        else
                        {
                            backupManagerLogger.InfoFormat("Task is running. Submitting In Progress result.");
                        }
                    }
                    
                    
                    backupManagerResultStatus = this.FormatStatusOfTheTaskExecution(backupManagerTaskResultsInfo);

                    remoteExecutionTaskInfo.setDescription(backupManagerResultStatus);
                    remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS);
                    SubmitInProgresssRemoteExecutionTaskResult(remoteExecutionTaskInfo);
                }

                // Completed: success codes and finish time are set, output is attached, the final
                // result is sent, and the loop ends.
                if (backupManagerTaskResultsInfo.Status == RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
                    {
                        backupManagerLogger.Info("Backup Manager Task has finished executing. Submitting final result.");
                    }
                    backupManagerResultStatus = this.FormatStatusOfTheTaskExecution(backupManagerTaskResultsInfo);

                    remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS);
                    remoteExecutionTaskInfo.setStatusCode(Convert.ToUInt32(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE));
                    remoteExecutionTaskInfo.setReturnCode(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE);
                    remoteExecutionTaskInfo.setDescription(backupManagerResultStatus);
                    remoteExecutionTaskInfo.setFinishTime(DateTime.Now);

                    this.SetLimittedOutputAndZippedFile(remoteExecutionTaskInfo, backupManagerTaskResultsInfo);

                    CreateActivityResultData(remoteExecutionTaskInfo);

                    break;
                }

                // Failed: failure codes with the percent text are set, output is attached, and the
                // final result is sent.
                if (backupManagerTaskResultsInfo.Status == RemoteExecutionTaskKeys.T_ACTIVITY_FAILED)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
                    {
                        backupManagerLogger.Info("Backup Manager Task has Failed. Submitting final result.");
                    }
                    backupManagerResultStatus = this.FormatStatusOfTheTaskExecution(backupManagerTaskResultsInfo);

                    this.PopulateFailedMessage(remoteExecutionTaskInfo, backupManagerResultStatus);

                    this.SetLimittedOutputAndZippedFile(remoteExecutionTaskInfo, backupManagerTaskResultsInfo);

                    CreateActivityResultData(remoteExecutionTaskInfo);

                    break;
                }

                // UNKNOWN is reported as a failure with a fixed message, with output attached.
                if (backupManagerTaskResultsInfo.Status == UNKNOWN)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
                    {
                        backupManagerLogger.Info("Final status of the Backup Manager Task was UNKNOWN. Submitting final result.");
                    }

                    this.PopulateFailedMessage(remoteExecutionTaskInfo, UNKNOWN_STATUS_ERROR_MESSAGE);
                    this.SetLimittedOutputAndZippedFile(remoteExecutionTaskInfo, backupManagerTaskResultsInfo);

                    CreateActivityResultData(remoteExecutionTaskInfo);

                    break;
                }
                // Reached after an in-progress status or any status not matched above; either way
                // the job is polled again after the sleep.
                if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
                {
                    backupManagerLogger.InfoFormat("Sleeping before checking status of the task.... For: {0} minutes. Task ID: {1} ", 15, m_taskID);
                }
                // Blocks the task thread for 15 minutes between polls.
                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(15));
            }
            if (backupManagerLogger != null && backupManagerLogger.IsInfoEnabled)
            {
                backupManagerLogger.InfoFormat(" *** NOTE Finished monitoring backup manager task execution.");
            }
        }

        /// <summary>
        /// Copies the D2D output and error text onto the task info, writes them to a temporary text
        /// file, attaches the zipped file limited in size, and removes the text file.
        /// </summary>
        public void SetLimittedOutputAndZippedFile(RemoteExecutionTaskInfo remoteExecutionTaskInfo, BackupManagerTaskResultsInfo backupManagerTaskResultsInfo)
        {
            // The static lock keeps tasks in different instances from creating, zipping and
            // deleting their output files at the same time.
            lock (lockOutputWriter)
            {
                FileInfo file = null;

                String TEMP_D2D_OUTPUT_FILE_WITH_TASK_ID = TEMP_D2D_OUTPUT_FILE + "-" + m_taskID;
                try
                {
                    // A null Output leaves ProcessReturenedOutputString as it was; otherwise the
                    // text is prefixed with " OUTPUT: ".
                    if (backupManagerTaskResultsInfo.Output != null)
                    {
                        String TAG_OUTPUT = " OUTPUT: ";
                        remoteExecutionTaskInfo.ProcessReturenedOutputString = TAG_OUTPUT + backupManagerTaskResultsInfo.Output;
                        backupManagerLogger.InfoFormat(" Setting monitor returened output string. Size: {0}", backupManagerTaskResultsInfo.Output.Length);
                    }
                    else
                    {
                        backupManagerLogger.Info(" Monitor returened output string was empty. (Did not receive any info and warning logs from D2D.)");
                    }

                    // A null Error likewise leaves ProcessReturenedErrorString unchanged;
                    // otherwise it is prefixed with " ERROR: ".
                    if (backupManagerTaskResultsInfo.Error != null)
                    {
                        String TAG_ERROR = " ERROR: ";
                        remoteExecutionTaskInfo.ProcessReturenedErrorString = TAG_ERROR + backupManagerTaskResultsInfo.Error;
                        backupManagerLogger.InfoFormat(" Setting monitor returened error string. Size: {0}", backupManagerTaskResultsInfo.Error.Length);
                    }
                    else
                    {
                        backupManagerLogger.Info(" Monitor returened error string was empty. (Did not receive any error logs from D2D.)");
                    }

                    file = remoteExecutionTaskInfo.CreateTextOutputFile(TEMP_D2D_OUTPUT_FILE_WITH_TASK_ID);
                    RemoteExecutionTaskFileIOUtil remoteExecutionTaskFileIOUtil = new RemoteExecutionTaskFileIOUtil(backupManagerLogger);

                    // The zip is built from the file's full name, capped by
                    // m_resultsOutputFileUncompressedLimitSize.
                    Byte[] byteStreamFromZipedFile = remoteExecutionTaskFileIOUtil.CreateZipedOutputFileAsLimitedByteArray(file.FullName, this.m_resultsOutputFileUncompressedLimitSize);
                    remoteExecutionTaskInfo.SetZippedOutputCaptureFile(byteStreamFromZipedFile);
                    backupManagerLogger.InfoFormat(" Created zipped output stream for submission. Size: {0}", byteStreamFromZipedFile.Length);

                    // If we were successfull in zipping, then the *.txt file should be deleted.
                    if (File.Exists(file.FullName + ".txt"))
                    {
                        File.Delete(file.FullName + ".txt");
                    }
                }
                catch (Exception e)
                {
                    if (backupManagerLogger != null && backupManagerLogger.IsErrorEnabled)
                    {
                        backupManagerLogger.ErrorFormat(" *** ERROR Failed to set limitted output and zipped file. Error: {0}", e.Message);
                    }
                }
                finally
                {
                    // Just to make sure the file is taken out, If there is the problem in zip.
                    try
                    {
                        // The same path is checked again here, so the text file is removed even
                        // when zipping threw.
                        if ((file != null) && File.Exists(file.FullName + ".txt"))
                        {
                            File.Delete(file.FullName + ".txt");
                        }
                    }
                    catch (Exception e)
                    {
                        if (backupManagerLogger != null && backupManagerLogger.IsErrorEnabled)
                        {
                            backupManagerLogger.ErrorFormat(" *** ERROR Failed to delete file in finally block in method: SetLimittedOutputAndZippedFile. Error: {0}", e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only fills the task info with finish time, failed status, description and failure codes;
        /// callers send it afterwards with CreateActivityResultData.
        /// </summary>
        public void PopulateFailedMessage(RemoteExecutionTaskInfo remoteExecutionTaskInfo, string description)
        {
            remoteExecutionTaskInfo.setFinishTime(DateTime.Now);
            remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
            remoteExecutionTaskInfo.setDescription(description);
            remoteExecutionTaskInfo.setReturnCode(RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE);
            remoteExecutionTaskInfo.setStatusCode(Convert.ToUInt32(RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE));

        }

        private string FormatStatusOfTheTaskExecution(BackupManagerTaskResultsInfo backupManagerTaskResultsInfo)
        {
            // For example, a PercentCompleted of 40 gives " Percent Completed: 40".
            String formatedString = " Percent Completed: " + backupManagerTaskResultsInfo.PercentCompleted;
            return formatedString;
        }

        /// <summary>
        /// With domain "CORP" and user "svc", both the execution info and
        /// m_taskDomainAndUserNameUsedByTask get "CORP\svc". With an empty or null domain, the bare
        /// user name is used. The password is copied either way.
        /// </summary>
        public void SelectCredentials(BackupManagerTaskExecutionInfo backupManagerTaskExecutionInfo)
        {
            if (!string.IsNullOrEmpty(this.m_domain))
            {
                backupManagerTaskExecutionInfo.UserName = this.m_domain + "\\" + this.m_userName;
                m_taskDomainAndUserNameUsedByTask = this.m_domain + "\\" + this.m_userName;
            }
            else
            {
                backupManagerTaskExecutionInfo.UserName = this.m_userName;
                m_taskDomainAndUserNameUsedByTask = this.m_userName;
            }

            backupManagerTaskExecutionInfo.Password = this.m_password;
        }
        #endregion

    }
}
