using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.factory
{
    /// <summary>
    /// Turns the task descriptions of the server into DTORequests. Every request carries its task
    /// parameters (the server's key/value pairs under their own keys), TaskID, ServiceID,
    /// TargetURI, and the module file and class that run it: taken from the parameters when the
    /// server names them (dll_name, class_name), otherwise from the module list of the service.
    /// </summary>
    public static class DTORequestBuilder
    {
        #region Constants

        /// <summary>
        /// Job name of the asset discovery a Simple agent runs on itself.
        /// </summary>
        public const string ASSET_DISCO_JOBNAME_SIMPLE = "ApplianceDiscoverySimple";
        public const string ASSET_DISCO_SUFFIX_SIMPLE = "_Simple";
        public const string ASSET_DISCO_SUFFIX_ONCE = "_Once";
        public const string ASSET_DISCO_SUFFIX_APPSUPDATE = "_AppsUpdate";

        /// <summary>
        /// Service ids the module list names for the discovery jobs.
        /// </summary>
        public const int ASSET_DISCO_SERVICEID = 8000;
        public const int INTERFACE_DISCO_SERVICEID = 8001;
        public const int VERITAS_DISCO_SERVICEID = 8002;
        public const int ACTION_SERVICEID = 8003;

        /// <summary>
        /// The module that upgrades the other modules (021); it ships with the agent.
        /// </summary>
        public const string UPGRADE_DLL_NAME = "UpgradeModule.dll";
        public const string UPGRADE_CLASS_NAME = "dradaria.agent.module.upgrade.ModuleUpgrade";

        /// <summary>
        /// The remote execution and management tasks run in this module unless the task names
        /// another one.
        /// </summary>
        public const string REMOTE_EXECUTION_DLL_NAME = "RemoteExecutionModule.dll";

        public const string KEY_JOB_NAME = "JobName";
        public const string KEY_APPLIANCE_ID = "ApplianceID";
        public const string KEY_STATUS = "Status";
        public const string KEY_TASK_TYPE = "TaskType";
        public const string KEY_THRESHOLDS = "Thresholds";
        public const string KEY_ACTION_NAME = "ActionName";
        public const string KEY_ASSET_JOB = "AssetJob";
        public const string KEY_INTERFACE_JOB = "InterfaceJob";
        public const string KEY_DISCOVERY_JOB = "DiscoveryJob";
        public const string KEY_REMOTE_EXECUTION_TASK = "RemoteExecutionTask";

        /// <summary>
        /// One day, in seconds: the default repeat of the discovery jobs.
        /// </summary>
        private const int DAY_SECONDS = 24 * 3600;

        #endregion

        #region Scan tasks

        /// <summary>
        /// A monitoring (scan) task; the thresholds travel with it for the worker to rate the
        /// result.
        /// </summary>
        public static DTORequest BuildRequest(T_TaskConfig2 task)
        {
            Hashtable table = ParameterTable(task.Parameter);
            table[Keys.TASK_ID] = task.TaskID.GetValueOrDefault().ToString();
            table[Keys.SERVICE_ID] = task.ServiceID.GetValueOrDefault().ToString();
            table[Keys.TARGET_URI] = task.TargetURI;
            if (task.Thresholds != null)
            {
                table[KEY_THRESHOLDS] = task.Thresholds;
            }
            SetModule(table, task.ServiceID.GetValueOrDefault());

            DTORequest request = new DTORequest(table);
            request.Parameter = task.Parameter;
            SetSelfHealing(request, table);
            return request;
        }

        /// <summary>
        /// The self-healing action of a scan task, from the task parameters named after the
        /// DTORequest members (SHType: restartservice, runscript or automationpolicy).
        /// </summary>
        private static void SetSelfHealing(DTORequest request, Hashtable table)
        {
            string type = table["SHType"] as string;
            if (string.IsNullOrEmpty(type))
            {
                return;
            }
            request.SHType = type.Trim().ToLowerInvariant();
            request.SHServiceName = table["SHServiceName"] as string;
            request.SHSelectedScript = table["SHSelectedScript"] as string;
            request.SHCommandLine = table["SHCommandLine"] as string;
            request.ScriptFileDigest = table["ScriptFileDigest"] as string;
            request.SHMaxCountInterval = IntValue(table, "SHMaxCountInterval");
            request.PauseAfterSH = IntValue(table, "PauseAfterSH");
            request.MaxPostRetries = IntValue(table, "MaxPostRetries");
            request.PostRetryInterval = IntValue(table, "PostRetryInterval");
            Dictionary<string, string> policy = new Dictionary<string, string>();
            foreach (string key in new string[] { Keys.SH_AutomationPolicy_UUID, Keys.SH_AutomationPolicy_ParamsXML })
            {
                if (table[key] != null)
                {
                    policy[key] = table[key].ToString();
                }
            }
            request.AutomationPolicySHParams = policy;
        }

        private static int IntValue(Hashtable table, string key)
        {
            int value;
            return table[key] != null && int.TryParse(table[key].ToString(), out value) ? value : 0;
        }

        #endregion

        #region Discovery tasks

        /// <summary>
        /// The asset discovery a Simple agent runs on itself, once a day, under the key "0_Simple".
        /// </summary>
        public static DTORequest BuildAssetDiscoRequestSimple(string taskID, int applianceID)
        {
            Hashtable table = new Hashtable();
            table[KEY_JOB_NAME] = ASSET_DISCO_JOBNAME_SIMPLE;
            DTORequest request = BuildDiscoRequest(table, taskID, ASSET_DISCO_SERVICEID, DAY_SECONDS);
            request.TargetURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
            table[KEY_APPLIANCE_ID] = applianceID.ToString();
            request.setSufStr(ASSET_DISCO_SUFFIX_SIMPLE);
            return request;
        }

        /// <summary>
        /// An asset discovery job of the server; recurring jobs repeat daily, the others run once.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequest(T_MMS_AssetJobTask job, string taskID, int applianceID)
        {
            DTORequest request = BuildAssetJobRequest(job, taskID, applianceID, DAY_SECONDS);
            if (!job.Recurring.GetValueOrDefault())
            {
                request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            }
            return request;
        }

        /// <summary>
        /// A one-time run of the asset job, added next to the recurring one on Simple agents.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequestOnce(T_MMS_AssetJobTask job, string taskID, int applianceID)
        {
            DTORequest request = BuildAssetJobRequest(job, taskID, applianceID, 0);
            request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            request.setSufStr(ASSET_DISCO_SUFFIX_ONCE);
            return request;
        }

        /// <summary>
        /// The installed-applications scan of the asset job, every scanIntervalMinutes minutes.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequestAppsUpdate(string taskID, int applianceID, int scanIntervalMinutes)
        {
            Hashtable table = new Hashtable();
            table[KEY_JOB_NAME] = ASSET_DISCO_SUFFIX_APPSUPDATE.TrimStart('_');
            table[KEY_APPLIANCE_ID] = applianceID.ToString();
            table[Keys.KEY_APPLICATIONCOMPLIANCESCANINTERVAL] = scanIntervalMinutes.ToString();
            DTORequest request = BuildDiscoRequest(table, taskID, ASSET_DISCO_SERVICEID, scanIntervalMinutes * 60);
            request.TargetURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
            request.setSufStr(ASSET_DISCO_SUFFIX_APPSUPDATE);
            return request;
        }

        /// <summary>
        /// An interface (SNMP) discovery job of a device, run once.
        /// </summary>
        public static DTORequest BuildInterfaceRequest(T_InterfaceJob job, string taskID)
        {
            Hashtable table = new Hashtable();
            table[KEY_INTERFACE_JOB] = job;
            DTORequest request = BuildDiscoRequest(table, taskID, INTERFACE_DISCO_SERVICEID, 0);
            request.TargetURI = job.DeviceURI;
            request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            return request;
        }

        /// <summary>
        /// A backup-software (Veritas) discovery job, with its settings as task parameters; it
        /// repeats daily.
        /// </summary>
        public static DTORequest BuildVeritasDiscoTaskRequest(T_DiscoveryJobConfig job, string taskID)
        {
            Hashtable table = ParameterTable(job.Configs);
            table[KEY_DISCOVERY_JOB] = job;
            DTORequest request = BuildDiscoRequest(table, taskID, VERITAS_DISCO_SERVICEID, DAY_SECONDS);
            request.TargetURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
            return request;
        }

        #endregion

        #region Action, upgrade, remote and management tasks

        /// <summary>
        /// A remediation action, run once, with its parameters as task parameters.
        /// </summary>
        public static DTORequest BuildActionTaskRequest(T_Action action)
        {
            Hashtable table = new Hashtable();
            if (action.Parameters != null)
            {
                foreach (T_Parameter parameter in action.Parameters)
                {
                    if (parameter != null && parameter.PKey != null)
                    {
                        table[parameter.PKey] = parameter.PValue;
                    }
                }
            }
            table[KEY_ACTION_NAME] = action.ActionName;
            table[KEY_TASK_TYPE] = action.ActionType;
            DTORequest request = BuildDiscoRequest(table, action.ActionID.GetValueOrDefault().ToString(), ACTION_SERVICEID, 0);
            request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            return request;
        }

        /// <summary>
        /// The module upgrade: runs the upgrade module once for the listed module files.
        /// </summary>
        public static DTORequest BuildUpgradeTaskRequest(string[] moduleList)
        {
            Hashtable table = new Hashtable();
            table[Keys.UPGRADE_FILELIST] = moduleList;
            table[Keys.DLL_NAME] = UPGRADE_DLL_NAME;
            table[Keys.CLASS_NAME] = UPGRADE_CLASS_NAME;
            DTORequest request = new DTORequest(table);
            request.TaskID = Keys.MODULEUPGRADE_TASKID;
            request.ServiceID = Keys.MODULEUPGRADE_TASKID;
            request.TargetURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
            request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            return request;
        }

        /// <summary>
        /// A remote execution task with its targets. Its status is under "Status" and its type
        /// under "RemoteExecutionType"; the schedule goes to the task scheduler.
        /// </summary>
        public static DTORequest BuildRemoteTaskRequest(T_RemoteExecutionTask2 task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task", "The remote execution task is not a T_RemoteExecutionTask2.");
            }
            DTORequest request = BuildScheduledTask(task.RemoteExecutionTaskID.GetValueOrDefault(), task.TaskType, task.Status, task.Parameters, task.Schedule);
            request.getTaskParameter()[KEY_REMOTE_EXECUTION_TASK] = task;
            if (task.Targets != null && task.Targets.Length > 0 && task.Targets[0] != null)
            {
                request.TargetURI = task.Targets[0].DeviceURI;
            }
            return request;
        }

        /// <summary>
        /// A management task of the agent itself.
        /// </summary>
        public static DTORequest BuildManagementTaskRequest(T_ManagementTask task)
        {
            return BuildScheduledTask(task.TaskID.GetValueOrDefault(), task.TaskType, task.Status, task.Parameters, task.Schedule);
        }

        #endregion

        #region Helpers

        private static DTORequest BuildScheduledTask(int taskID, string taskType, string status, T_KeyValuePair[] parameters, T_RemoteExecutionSchedule schedule)
        {
            Hashtable table = new Hashtable();
            if (parameters != null)
            {
                foreach (T_KeyValuePair pair in parameters)
                {
                    if (pair != null && pair.Key != null)
                    {
                        table[pair.Key] = pair.Value;
                    }
                }
            }
            table[KEY_STATUS] = status ?? string.Empty;
            table[KEY_TASK_TYPE] = taskType;
            if (table[Keys.DLL_NAME] == null)
            {
                table[Keys.DLL_NAME] = REMOTE_EXECUTION_DLL_NAME;
            }
            if (schedule != null)
            {
                table[Keys.SCHEDULER_TYPE] = schedule.ScheduleType;
            }

            DTORequest request = new DTORequest(table);
            request.TaskID = taskID;
            request.RemoteExecutionType = taskType ?? string.Empty;
            request.TaskStatusSendByDMS = status ?? string.Empty;
            if (request.TargetURI == null)
            {
                request.TargetURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
            }
            request.Schedules = BuildSchedules(schedule);
            return request;
        }

        /// <summary>
        /// The schedule of a remote task as task scheduler entries: a run-once schedule fires at
        /// its start time (now when none is given); the others use the cron expression, or run
        /// every Interval minutes from the start time when there is none.
        /// </summary>
        private static DTO_Request_Schedule[] BuildSchedules(T_RemoteExecutionSchedule schedule)
        {
            if (schedule == null)
            {
                return new DTO_Request_Schedule[] { new DTO_Request_Schedule(Keys.SCHEDULER_RUN_ONCE, string.Empty, null) };
            }

            string type = string.IsNullOrEmpty(schedule.ScheduleType) ? Keys.SCHEDULER_RUN_ONCE : schedule.ScheduleType;
            string cron = schedule.CronExpression ?? string.Empty;
            if (type.Equals(Keys.SCHEDULER_RUN_ONCE, StringComparison.OrdinalIgnoreCase) || type.Equals(Keys.SCHEDULER_RUN_ONCE_LATER, StringComparison.OrdinalIgnoreCase))
            {
                DateTime? start = schedule.StartTime;
                if (start.HasValue && start.Value.ToUniversalTime() > DateTime.UtcNow)
                {
                    DateTime at = start.Value.ToUniversalTime();
                    cron = string.Format("{0} {1} {2} {3} {4} ? {5}", at.Second, at.Minute, at.Hour, at.Day, at.Month, at.Year);
                    return new DTO_Request_Schedule[] { new DTO_Request_Schedule(Keys.SCHEDULER_RUN_ONCE_LATER, cron, null) };
                }
                return new DTO_Request_Schedule[] { new DTO_Request_Schedule(Keys.SCHEDULER_RUN_ONCE, string.Empty, null) };
            }
            if (cron.Length == 0 && schedule.Interval.GetValueOrDefault() > 0)
            {
                cron = string.Format("0 0/{0} * * * ?", schedule.Interval.Value);
            }
            return new DTO_Request_Schedule[] { new DTO_Request_Schedule(type, cron, null) };
        }

        /// <summary>
        /// The job's properties go under their own keys and, as one table, under "Properties"
        /// where the asset collectors read them.
        /// </summary>
        private static DTORequest BuildAssetJobRequest(T_MMS_AssetJobTask job, string taskID, int applianceID, int intervalSeconds)
        {
            Hashtable properties = new Hashtable();
            if (job.Properties != null)
            {
                foreach (T_KeyValuePair pair in job.Properties)
                {
                    if (pair != null && pair.Key != null)
                    {
                        properties[pair.Key] = pair.Value;
                    }
                }
            }
            Hashtable table = new Hashtable(properties);
            table[Keys.ASSET_DISCO_PROPERTY] = properties;
            table[KEY_JOB_NAME] = job.JobName;
            table[KEY_APPLIANCE_ID] = applianceID.ToString();
            table[KEY_ASSET_JOB] = job;
            DTORequest request = BuildDiscoRequest(table, taskID, ASSET_DISCO_SERVICEID, intervalSeconds);
            request.TargetURI = job.IPRange;
            return request;
        }

        private static DTORequest BuildDiscoRequest(Hashtable table, string taskID, int serviceID, int intervalSeconds)
        {
            table[Keys.TASK_ID] = taskID;
            table[Keys.SERVICE_ID] = serviceID.ToString();
            table[Keys.SCAN_INTERVAL] = intervalSeconds.ToString();
            SetModule(table, serviceID);
            return new DTORequest(table);
        }

        /// <summary>
        /// The server's values by key.
        /// </summary>
        private static Hashtable ParameterTable(T_ConfigValue[] values)
        {
            Hashtable table = new Hashtable();
            if (values != null)
            {
                foreach (T_ConfigValue value in values)
                {
                    if (value != null && value.pKey != null)
                    {
                        table[value.pKey] = value.pValue;
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Fills in the module file and class of the service from the module list where the task
        /// does not name them itself.
        /// </summary>
        private static void SetModule(Hashtable table, int serviceID)
        {
            T_MMS_Module module = ServiceToDllMap.Instance.getModule(serviceID);
            if (module == null)
            {
                return;
            }
            if (table[Keys.DLL_NAME] == null)
            {
                table[Keys.DLL_NAME] = module.Filename;
            }
            if (table[Keys.CLASS_NAME] == null)
            {
                table[Keys.CLASS_NAME] = module.Classname;
            }
        }

        #endregion
    }
}
