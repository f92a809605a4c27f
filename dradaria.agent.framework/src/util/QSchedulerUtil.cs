/*
 * Schedules and removes Quartz jobs through the shared QuartzExtended scheduler. A remote request
 * becomes one job with one trigger per schedule entry, built by GenerateTrigger after
 * CheckIfD2DTaskIsInProgress may have rewritten its schedules. A patch action gets a single
 * one-shot or cron trigger. Before adding a job, IsInprogress treats a paused trigger group named
 * after the job as a running task and refuses to schedule it. A failure to schedule a remote
 * request is reported back as an expired result through DataSender.
 */
using System;
using System.Collections.Generic;
using Quartz;
using QTaskScheduler;
using log4net;
using log4net.Config;
using System.Xml.Serialization;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace  dradaria.agent.framework.util
{
    /// <summary>
    /// Static helpers that turn remote task requests and patch actions into Quartz jobs. Remote
    /// tasks use their TaskID as the job name and the caller's TaskType as the group; patch actions
    /// use the action string as the job name in the fixed "BranovikPatch" group.
    /// </summary>
    public static class QSchedulerUtil
    {
        static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(QSchedulerUtil)));


        /// <summary>
        /// The task ID entry is always the job name as a string; the request entry holds the
        /// DTORequest for remote tasks but the action string for patch jobs.
        /// </summary>
        public const string JobDataMap_TaskID = "taskid";
        public const string JobDataMap_DTORequest = "request";


        /// <summary>
        /// Returns false when the task is in progress or no trigger was built. Returns true when
        /// the job was scheduled, and also after an exception once the task has been reported as
        /// expired.
        /// </summary>
        public static bool AddTask2QSchedule(DTORequest request, string TaskType)
        {
            string JobName = null;

            try
            {
                JobName = request.TaskID.ToString();

                if (IsInprogress(JobName, TaskType))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("TaskID: {0} AddTask2QSchedule() skiped due to In-progress state detection.",request.TaskID);
                    }
                    return false;
                }


                // May replace request.Schedules before triggers are built, so it has to run before
                // the loop below.
                CheckIfD2DTaskIsInProgress(request, JobName);

                
                JobDetail job = new JobDetail(JobName, TaskType, typeof(QTask));
                job.JobDataMap.Add(JobDataMap_TaskID, JobName);
                job.JobDataMap.Add(JobDataMap_DTORequest, request);

                //Generate all triggers..
                
                List<Trigger> triggers = new List<Trigger>();
                Trigger trigger = null;
                int index = 1;
                foreach (DTO_Request_Schedule nsch in request.Schedules)
                {
                    // Names run Cron:1, Cron:2 and so on in schedule order; they only need to be
                    // unique within the trigger group, which GenerateTrigger sets to the job name.
                    string tid = string.Format("Cron:{0}", index);
                    trigger = GenerateTrigger(nsch, tid, JobName, TaskType);
                    if (trigger != null)
                    {
                        triggers.Add(trigger);
                    }
                    index++;
                }

                // GenerateTrigger either returns a trigger or throws, so this count is zero only
                // for an empty schedule array.
                if (triggers.Count > 0)
                {
                    QuartzExtended.Instance.ScheduleJob(job, triggers.ToArray());
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("TaskID:{0},AddTask2QSchedule(): Added to QScheduler ", JobName);
                    }
                }
                else
                {
                    Logger.WarnFormat("TaskID:{0},AddTask2QSchedule(): Missing Schedule info ", JobName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an exception while building a trigger or a null schedule
                // array, is reported to the server as Expired and still counts as handled.
                ReportExpiredStatus(request.TaskID, ex);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Schedules a one-shot patch job at scheduleUtc in the BranovikPatch group; any exception
        /// is swallowed without logging and yields false.
        /// </summary>
        public static bool AddPatchSimpleTask2QSchedule(string action, DateTime scheduleUtc)
        {
            string JobName = action;
            try
            {
                if (IsInprogress(JobName, "BranovikPatch"))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("TaskID: {0} AddPatchSimpleTask2QSchedule() skiped due to In-progress state detection.", JobName);
                    }
                    return false;
                }

                JobDetail job = new JobDetail(JobName, "BranovikPatch", typeof(QTask));
                job.JobDataMap.Add(JobDataMap_TaskID, JobName);
                job.JobDataMap.Add(JobDataMap_DTORequest, JobName);

                // Example: action "Install" gives trigger "BranovikPatch_Install_Trigger". One
                // trigger per action name within the group.
                string triggerId = "BranovikPatch" + "_" + JobName + "_Trigger";
                Trigger trigger = new SimpleTrigger(triggerId, "BranovikPatch", scheduleUtc);
                trigger.JobName = JobName;
                trigger.JobGroup = "BranovikPatch";
                trigger.MisfireInstruction = 2;
                QuartzExtended.Instance.ScheduleJob(job, new Trigger[] { trigger });

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("TaskID:{0},AddPatchSimpleTask2QSchedule(): Added to QScheduler ", JobName);
                }
            }
            catch (Exception)
            {
               
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works like the one-shot variant but uses a cron expression; startEventUtc receives the
        /// trigger's next fire time only when scheduling succeeds.
        /// </summary>
        public static bool AddPatchTask2QSchedule(string action, string schedule, ref DateTime? startEventUtc)
        {
            // Cleared first so every failure or in-progress return leaves it null.
            startEventUtc = null;
            string JobName = action;
            try
            {
                if (IsInprogress(JobName, "BranovikPatch"))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("TaskID: {0} AddPatchTask2QSchedule() skiped due to In-progress state detection.", JobName);
                    }
                    return false;
                }

                JobDetail job = new JobDetail(JobName, "BranovikPatch", typeof(QTask));
                job.JobDataMap.Add(JobDataMap_TaskID, JobName);
                job.JobDataMap.Add(JobDataMap_DTORequest, JobName);

                string triggerId = "BranovikPatch" + "_" + JobName + "_Trigger";
                Trigger trigger = new CronTrigger(triggerId, "BranovikPatch", JobName, "BranovikPatch", schedule);
                trigger.MisfireInstruction = 2;
                QuartzExtended.Instance.ScheduleJob(job, new Trigger[] { trigger });

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("TaskID:{0},AddPatchTask2QSchedule(): Added to QScheduler ", JobName);
                }

                // Read only after ScheduleJob has accepted the trigger, so any earlier failure
                // leaves it null.
                startEventUtc = trigger.GetNextFireTimeUtc();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Handles a task that the backup manager's records list and that the server reports as in
        /// progress. If it is an export or backup request, its schedules are replaced by a single
        /// run-once entry fifteen minutes from now. Other types and states are left unchanged, and
        /// errors are logged without stopping scheduling.
        /// </summary>
        private static void CheckIfD2DTaskIsInProgress(DTORequest request, string JobName)
        {
            try
            {
                bool foundInList = false;
                ArrayList inProgessTaskIDs = ManagementTaskMaintenanceConfig.Instance.GetBackupManagerTaskRecords(Logger);

                foreach (var item in inProgessTaskIDs)
                {
                    ManagementTaskMaintenanceConfig.BackupManagerTaskStatusInfo taskObject = (ManagementTaskMaintenanceConfig.BackupManagerTaskStatusInfo)item;
                    // Matching compares the string form of RemoteExecutionID with the job name,
                    // which is the TaskID as a string.
                    if (taskObject.RemoteExecutionID.ToString().Equals(JobName))
                    {
                        foundInList = true;
                        break;
                    }
                }

                if (foundInList && request.TaskStatusSendByDMS.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS, StringComparison.OrdinalIgnoreCase))
                {
                    // If framework restarts then on restarting all the RPE/BJ requests should be set to run now i.e. execute immediately.
                    if (request.RemoteExecutionType.Equals(RemoteExecutionTaskKeys.RECOVERY_POINT_EXPORT, StringComparison.OrdinalIgnoreCase) || request.RemoteExecutionType.Equals(RemoteExecutionTaskKeys.D2D_BACKUP, StringComparison.OrdinalIgnoreCase))
                    {
                        string mScheduleType = Keys.SCHEDULER_RUN_ONCE;
                        string mCronString = string.Empty;
                        DateTime mCurrentTime = DateTime.UtcNow;
                        // For example, when called at 10:00 UTC the new schedule carries 10:15
                        // UTC.
                        DateTime mScheduleTimeToFire = mCurrentTime.AddMinutes(15);
                        DTO_Request_Schedule nsNow = new DTO_Request_Schedule(mScheduleType, mCronString, mScheduleTimeToFire);
                        request.Schedules = new DTO_Request_Schedule[] { nsNow };
                        Logger.InfoFormat(" *** NOTE *** Resetting schedule for the task with ID: {0} and TYPE: {1} Time in UTC: {2} ", JobName, request.RemoteExecutionType.ToString(),mScheduleTimeToFire.ToString());

                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR: Failed to check if D2D task is in the persistence list. Error: {0}", ex.Message);
                }

            }
        }
        /// <summary>
        /// Builds one trigger whose group is the job name, so pausing that group marks the job as
        /// in progress for IsInprogress. A run-once schedule fires five seconds from now and ends
        /// at its expiry. Any other type gets a cron trigger, bounded by now and the expiry when
        /// one is set.
        /// </summary>
        private static Trigger GenerateTrigger(DTO_Request_Schedule NSchedule, string TriggerId, string JobName, string TaskType)
        {
            Trigger trigger = null;
            // Captured once so the start time and the run-now check below use the same instant.
            DateTime utc_time = DateTime.UtcNow;

            //RunOnce job 
            if (NSchedule.ScheduleType.Equals(Keys.SCHEDULER_RUN_ONCE, StringComparison.OrdinalIgnoreCase))
            {
                trigger = new SimpleTrigger();
                trigger.Name = TriggerId;
                trigger.Group = JobName;
                trigger.JobName = JobName;
                trigger.JobGroup = TaskType;
                trigger.StartTimeUtc = utc_time.AddSeconds(5);
                trigger.EndTimeUtc = NSchedule.ScheduleExpiry;
                trigger.MisfireInstruction = 1;

            }
            else
            {
                //for repeatitive, if expiry is defined, take the ending time into account, otherwise run repeatitively forever
                if (NSchedule.ScheduleExpiry != null)
                {
                    trigger = new CronTrigger(TriggerId, JobName, JobName, TaskType, utc_time, NSchedule.ScheduleExpiry.Value, NSchedule.ScheduleValue);
                }
                else
                {
                    trigger = new CronTrigger(TriggerId, JobName, JobName, TaskType, NSchedule.ScheduleValue);
                }
                trigger.MisfireInstruction = 2;
            }

            //at the end, check for repeatitive job to see if we need "run now"

            if (NSchedule.ScheduleType.Equals(Keys.SCHEDULER_RUN_ONCE_LATER, StringComparison.OrdinalIgnoreCase))
            {
                // A run-once-later schedule that has not yet expired, compared in local time, is
                // checked for whether its trigger would still fire.
                if (NSchedule.ScheduleExpiry != null && NSchedule.ScheduleExpiry.Value.ToLocalTime() > DateTime.Now)
                {
                    // For example, with an expiry tomorrow but a cron expression that has no match
                    // after now, this is null, so the job is rebuilt to start five seconds from
                    // now and end at the expiry.
                    DateTime? nextFireTime = trigger.GetFireTimeAfter(utc_time);
                    //Hack to see if it can be run now.
                    if (nextFireTime == null || nextFireTime.Value.ToLocalTime() < DateTime.Now)
                    {
                        //Change it to a runnow task
                        trigger = new SimpleTrigger();
                        trigger.Name = TriggerId;
                        trigger.Group = JobName;
                        trigger.JobName = JobName;
                        trigger.JobGroup = TaskType;
                        trigger.StartTimeUtc = utc_time.AddSeconds(5);
                        trigger.EndTimeUtc = NSchedule.ScheduleExpiry;
                        trigger.MisfireInstruction = 1;
                        Logger.DebugFormat("TaskID: {0} RunOnceLater task received with TimeToRun in the past and not expired, Asking to Run NOW",JobName);
                    }
                }
            }
            return trigger;
        }

        /// <summary>
        /// TaskType is ignored; only the paused state of the trigger group named JobName is
        /// checked.
        /// </summary>
        private static bool IsInprogress(string JobName, string TaskType)
        {
            return QuartzExtended.Instance.Scheduler.IsTriggerGroupPaused(JobName);
        }

        /// <summary>
        /// Deletes the job named by the TaskID in the TaskType group; true means DeleteJob did not
        /// throw, while exceptions are logged and give false.
        /// </summary>
        public static bool RemoveTaskFromQSchedule(DTORequest request, string TaskType)
        {
            string JobName = null;
            try
            {
                JobName = request.TaskID.ToString();

                QuartzExtended.Instance.Scheduler.DeleteJob(JobName, TaskType);
                return true;
            }
            catch (Exception e)
            {
                Logger.WarnFormat("TaskID:{0}, RemoveTaskFromQSchedule() Exception: {1}", JobName, e);
            }
            return false;
        }

        /// <summary>
        /// Works like RemoveTaskFromQSchedule for patch jobs, which are all scheduled in the
        /// BranovikPatch group.
        /// </summary>
        public static bool RemovePatchTaskFromQSchedule(string jobName)
        {
            try
            {
                QuartzExtended.Instance.Scheduler.DeleteJob(jobName, "BranovikPatch");
                return true;
            }
            catch (Exception e)
            {
                Logger.WarnFormat("TaskID:{0}, RemoveTaskFromQSchedule() Exception: {1}", jobName, e);
            }
            return false;
        }

        /// <summary>
        /// Wraps the exception message in a single result with status Expired and queues it for
        /// submission keyed by the task ID.
        /// </summary>
        private static void ReportExpiredStatus(int TaskID, Exception ex)
        {
            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult();
            Logger.WarnFormat("TaskID:{0},ReportExpiredStatus() Exception: {1}", TaskID, ex);
            result.RemoteExecutionTaskID = TaskID;
            result.Status = "Expired";
            result.StatusMessage = ex.Message;
            T_RemoteExecutionTaskResult[] avaliableResults = new T_RemoteExecutionTaskResult[] { result };
            DTOResponse DTOToSend = new DTOResponse(avaliableResults, TaskID);
            DataSender.getInstance().EnqueueForSubmit(DTOToSend, TaskID);
        }

    }

    /// <summary>
    /// Plain holder of a schedule type, a cron string and an optional expiry, with no logic of its
    /// own.
    /// </summary>
    public class QScheduleObj
    {
        public string ScheduleType;
        public string CronString;
        public DateTime? ExpiryDtTm;

        public QScheduleObj(string _ScheduleType, string _CronString, DateTime? _ExpiryDtTm)
        {
            ScheduleType = _ScheduleType;
            CronString = _CronString;
            ExpiryDtTm = _ExpiryDtTm;
        }
    }

}
