using System;
using System.Collections.Generic;
using ncCoreBackupClientLib;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.IntegratedBackupD2DClient
{
    /// <summary>
    /// Backup manager jobs on this agent's backup engine: checks a job request, submits it and
    /// reads the state of a submitted job.
    /// </summary>
    public class IntegratedBackupD2DManager
    {
        private static readonly string[] BACKUP_TYPES = { RemoteExecutionTaskKeys.BACKUP_MANAGER_FULL_BACKUP, "Incremental", "Verify" };

        private readonly AgentLog logger;

        public IntegratedBackupD2DManager(AgentLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Installed engine version as major.minor.build; 0.0.0 when the engine is not installed.
        /// </summary>
        public Version getD2DVersion()
        {
            Version version = new BackupClient().ProductVersion;
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
        }

        /// <summary>
        /// What is wrong with the request; empty when it can be submitted.
        /// </summary>
        public List<string> validateTaskParams(BackupManagerTaskExecutionInfo info)
        {
            List<string> errors = new List<string>();
            if (info.TaskExecutionType != RemoteExecutionTaskKeys.D2D_BACKUP && info.TaskExecutionType != RemoteExecutionTaskKeys.RECOVERY_POINT_EXPORT)
            {
                errors.Add("Unknown backup manager job: " + info.TaskExecutionType);
            }
            if (info.TaskExecutionType == RemoteExecutionTaskKeys.D2D_BACKUP && Array.IndexOf(BACKUP_TYPES, info.BackupType) < 0)
            {
                errors.Add("Unknown backup type: " + info.BackupType);
            }
            return errors;
        }

        public BackupManagerTaskResultsInfo validationErrorResponse(BackupManagerTaskExecutionInfo info, List<string> errors)
        {
            BackupManagerTaskResultsInfo results = new BackupManagerTaskResultsInfo();
            results.Status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
            results.jobMonitorID = info.backupJobMonitorID;
            results.Error = string.Join(Environment.NewLine, errors.ToArray());
            logger.InfoFormat("Backup manager job of task {0} is invalid: {1}", info.remoteExecutionID, results.Error);
            return results;
        }

        /// <summary>
        /// Submits the job; the result carries the engine's job id to monitor.
        /// </summary>
        public BackupManagerTaskResultsInfo submitBackupTask(BackupManagerTaskExecutionInfo info)
        {
            BackupManagerTaskResultsInfo results = new BackupManagerTaskResultsInfo();
            results.jobMonitorID = new BackupJobClient().SubmitJob(info.TaskExecutionType, info.BackupType, info.UserName);
            results.Status = RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS;
            logger.InfoFormat("Backup manager job of task {0} submitted as job {1}.", info.remoteExecutionID, results.jobMonitorID);
            return results;
        }

        /// <summary>
        /// State of the submitted job: the engine's log is the output, and also the error of a
        /// failed job.
        /// </summary>
        public BackupManagerTaskResultsInfo checkRunningTaskStatus(string userName, string password, int jobMonitorID, int remoteExecutionID, string taskExecutionType)
        {
            BackupManagerTaskResultsInfo results = new BackupManagerTaskResultsInfo();
            results.jobMonitorID = jobMonitorID;
            int percent;
            string log;
            string status = new BackupJobClient().GetJobStatus(jobMonitorID, out percent, out log);
            results.PercentCompleted = percent;
            results.Output = log;
            if (status == BackupJobClient.STATUS_COMPLETED)
            {
                results.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED;
            }
            else if (status == BackupJobClient.STATUS_FAILED)
            {
                results.Status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
                results.Error = log;
            }
            else
            {
                results.Status = RemoteExecutionTaskKeys.BACKUP_STATUS_UNKNOWN;
            }
            logger.InfoFormat("Backup manager job {0} of task {1} ({2}): {3}, {4}%", jobMonitorID, remoteExecutionID, taskExecutionType, results.Status, percent);
            return results;
        }
    }
}
