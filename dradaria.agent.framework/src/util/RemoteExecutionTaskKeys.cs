/*
 * Shared string and integer values for task and activity statuses, local-host names, backup labels
 * and D2D operation names. All members are static readonly fields, so callers read them through
 * the type and get the values at run time, not copies built in when they are compiled.
 */
using System;

namespace dradaria.agent.framework.util
{
    public class RemoteExecutionTaskKeys
    {
         public RemoteExecutionTaskKeys()
        {}

        public readonly static string T_ACTIVITY_FAILED = "Failed";
        /// <summary>
        /// Differs from T_ACTIVITY_IN_PROGRESS only by the hyphen, so comparisons must use the
        /// exact field.
        /// </summary>
        public readonly static string T_ACTIVITY_IN_PROGRESS_DOWNTIME = "In-Progress";
        public readonly static string T_ACTIVITY_IN_PROGRESS = "In Progress";
        public readonly static string T_ACTIVITY_SCHEDULED = "Scheduled";
        public readonly static string T_ACTIVITY_SUCCESS = "Success";
        public readonly static int T_ACTIVITY_SUCCESS_CODE = 0;
        public readonly static int T_ACTIVITY_FAILURE_CODE = 1;

        public readonly static string REMOTE_EXECUTION_TASK_COMPLETED = "Completed";
        /// <summary>
        /// Holds the same text as T_ACTIVITY_FAILED.
        /// </summary>
        public readonly static string REMOTE_EXECUTION_TASK_FAILED = "Failed";
        public readonly static string REMOTE_EXECUTION_TASK_IN_PROGRESS = "In-Progress";
        public readonly static string REMOTE_EXECUTION_TASK_SCHEDULED = "Scheduled";

        public readonly static string IP_127_0_0_1 = "127.0.0.1";
        public readonly static string LOCAL_SYSTEM = "Local System";
        public readonly static string EMPTY_MESSAGE = "";

        public readonly static string BACKUP_MANAGER_FULL_BACKUP = "Full";
        public readonly static string BACKUP_STATUS_UNKNOWN = "Unknown";

        //BRunner Parameters for D2D operations
        public readonly static string RECOVERY_POINT_EXPORT = "RecoveryPointExport";
        public readonly static string D2D_BACKUP = "Backup";
    }
}
