using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework
{
    /// <summary>
    /// One task the agent runs for the server: its parameters (the task parameter table the
    /// modules read, keyed by the Keys constants), the module that runs it, and its run state.
    /// A recurring task runs every ActualScanInterval seconds; scanNow tells when it is due.
    /// Requests sort by scan interval, shortest first, then by task id.
    /// </summary>
    [Serializable]
    public class DTORequest : IComparable
    {
        #region Members

        private const string RemoteExecutionTypeKey = "RemoteExecutionType";

        private readonly Hashtable taskParameter;
        private T_ConfigValue[] parameter = new T_ConfigValue[0];
        private DTO_Request_Schedule[] schedules = new DTO_Request_Schedule[0];
        private string sufStr = string.Empty;
        private string scheduler;

        private readonly object stateLock = new object();
        private int actualScanInterval;
        private DateTime nextStartTime = DateTime.MinValue;
        private DateTime lastUTCScanTime = DateTime.MinValue;
        private bool scanInProgress;
        private bool firstScan = true;
        private bool flaggedForDeletion;

        #endregion

        #region Constructors

        public DTORequest()
            : this(new Hashtable())
        {
        }

        /// <summary>
        /// The table is used as it is, so the module sees the caller's keys. The scan interval
        /// (seconds) and the scheduler type are taken from it when present.
        /// </summary>
        public DTORequest(Hashtable taskParameter)
        {
            this.taskParameter = taskParameter ?? new Hashtable();

            object interval = this.taskParameter[Keys.SCAN_INTERVAL];
            int seconds;
            if (interval != null && int.TryParse(interval.ToString(), out seconds))
            {
                this.actualScanInterval = seconds;
            }
            this.scheduler = this.taskParameter[Keys.SCHEDULER_TYPE] as string ?? Keys.SCHEDULER_RECURRING;
            this.Submit = true;
            this.TaskStatusSendByDMS = string.Empty;
        }

        #endregion

        #region Task description

        /// <summary>
        /// The task parameter table handed to the module.
        /// </summary>
        public Hashtable getTaskParameter()
        {
            return this.taskParameter;
        }

        public int TaskID
        {
            get { return GetInt(Keys.TASK_ID); }
            set { this.taskParameter[Keys.TASK_ID] = value.ToString(); }
        }

        public int ServiceID
        {
            get { return GetInt(Keys.SERVICE_ID); }
            set { this.taskParameter[Keys.SERVICE_ID] = value.ToString(); }
        }

        public string TargetURI
        {
            get { return this.taskParameter[Keys.TARGET_URI] as string; }
            set { this.taskParameter[Keys.TARGET_URI] = value; }
        }

        /// <summary>
        /// File name of the module, in the modules folder.
        /// </summary>
        public string DLLName
        {
            get { return this.taskParameter[Keys.DLL_NAME] as string; }
            set { this.taskParameter[Keys.DLL_NAME] = value; }
        }

        /// <summary>
        /// Full name of the NBaseModule class in DLLName that runs the task.
        /// </summary>
        public string ImplementationClassName
        {
            get { return this.taskParameter[Keys.CLASS_NAME] as string; }
            set { this.taskParameter[Keys.CLASS_NAME] = value; }
        }

        /// <summary>
        /// The parameters as the server sent them. Setting them also copies every key and value
        /// into the task parameter table.
        /// </summary>
        public T_ConfigValue[] Parameter
        {
            get { return this.parameter; }
            set
            {
                this.parameter = value ?? new T_ConfigValue[0];
                foreach (T_ConfigValue configValue in this.parameter)
                {
                    if (configValue != null && configValue.pKey != null)
                    {
                        this.taskParameter[configValue.pKey] = configValue.pValue;
                    }
                }
            }
        }

        /// <summary>
        /// Suffix added to the task id in the task tables, e.g. "_Simple" or "_AppsUpdate", so one
        /// server task can stand more than once.
        /// </summary>
        public string getSufStr()
        {
            return this.sufStr;
        }

        public void setSufStr(string suffix)
        {
            this.sufStr = suffix ?? string.Empty;
        }

        /// <summary>
        /// Schedules of a remote execution task, handed to the task scheduler.
        /// </summary>
        public DTO_Request_Schedule[] Schedules
        {
            get { return this.schedules; }
            set { this.schedules = value ?? new DTO_Request_Schedule[0]; }
        }

        public string RemoteExecutionType
        {
            get { return this.taskParameter[RemoteExecutionTypeKey] as string ?? string.Empty; }
            set { this.taskParameter[RemoteExecutionTypeKey] = value; }
        }

        /// <summary>
        /// Status of the task as last reported by the server, e.g. In-Progress.
        /// </summary>
        public string TaskStatusSendByDMS { get; set; }

        /// <summary>
        /// Scheduler type, Keys.SCHEDULER_RUN_ONCE ("OnceNow") for a task that runs a single time
        /// and is then flagged for deletion.
        /// </summary>
        public void setScheduler(string schedulerType)
        {
            this.scheduler = schedulerType;
        }

        public string getScheduler()
        {
            return this.scheduler;
        }

        #endregion

        #region Run state

        /// <summary>
        /// The configured scan interval in seconds.
        /// </summary>
        public int ActualScanInterval
        {
            get { return this.actualScanInterval; }
            set { this.actualScanInterval = value; }
        }

        /// <summary>
        /// UTC time the last run started; DateTime.MinValue before the first run.
        /// </summary>
        public DateTime LastUTCScanTime
        {
            get { lock (this.stateLock) { return this.lastUTCScanTime; } }
        }

        /// <summary>
        /// State of the last result of the task.
        /// </summary>
        public int LastState { get; set; }

        /// <summary>
        /// Moves the next run to the given number of seconds after the last run, once; later runs
        /// go back to ActualScanInterval.
        /// </summary>
        public void setScanInterval(int seconds)
        {
            lock (this.stateLock)
            {
                DateTime from = this.lastUTCScanTime == DateTime.MinValue ? DateTime.UtcNow : this.lastUTCScanTime;
                this.nextStartTime = from.AddSeconds(seconds);
            }
        }

        /// <summary>
        /// Moves the next run to the given UTC time.
        /// </summary>
        public void UpdateNextStartTime_Specific(DateTime nextStartUtc)
        {
            lock (this.stateLock)
            {
                this.nextStartTime = nextStartUtc.ToUniversalTime();
            }
        }

        /// <summary>
        /// True when the task is due: it is not running, not flagged for deletion, a run-once
        /// task that has not run yet, or a recurring task whose next start time has come. A due
        /// task is marked as running at once, so it is handed out only one time.
        /// </summary>
        public bool scanNow()
        {
            lock (this.stateLock)
            {
                if (this.scanInProgress || this.flaggedForDeletion)
                {
                    return false;
                }
                bool runOnce = string.Equals(this.scheduler, Keys.SCHEDULER_RUN_ONCE, StringComparison.OrdinalIgnoreCase);
                bool due = this.firstScan || (!runOnce && DateTime.UtcNow >= this.nextStartTime);
                if (due)
                {
                    this.setScanStatus(true);
                }
                return due;
            }
        }

        /// <summary>
        /// Marks the start (true) or the end (false) of a run. The start records the run time and
        /// sets the next start one interval later; the end of a run-once task flags it for
        /// deletion.
        /// </summary>
        public void setScanStatus(bool inProgress)
        {
            lock (this.stateLock)
            {
                if (inProgress)
                {
                    this.lastUTCScanTime = DateTime.UtcNow;
                    this.nextStartTime = this.lastUTCScanTime.AddSeconds(this.actualScanInterval);
                    this.firstScan = false;
                }
                else if (this.scanInProgress && string.Equals(this.scheduler, Keys.SCHEDULER_RUN_ONCE, StringComparison.OrdinalIgnoreCase))
                {
                    this.flaggedForDeletion = true;
                }
                this.scanInProgress = inProgress;
            }
        }

        public bool ScanInProgress()
        {
            lock (this.stateLock)
            {
                return this.scanInProgress;
            }
        }

        /// <summary>
        /// True until the first run has started.
        /// </summary>
        public bool isFirstScan()
        {
            lock (this.stateLock)
            {
                return this.firstScan;
            }
        }

        public bool isFlaggedForDeletion()
        {
            lock (this.stateLock)
            {
                return this.flaggedForDeletion;
            }
        }

        public void setFlaggedForDeletion(bool flagged)
        {
            lock (this.stateLock)
            {
                this.flaggedForDeletion = flagged;
            }
        }

        #endregion

        #region Self healing

        /// <summary>
        /// Submit is cleared while a self-healing action reports the result itself.
        /// </summary>
        public bool Submit { get; set; }

        /// <summary>
        /// "restartservice", "runscript" or Keys.SH_AutomationPolicy_Type; empty when the task has
        /// no self-healing action.
        /// </summary>
        public string SHType { get; set; }
        public string SHServiceName { get; set; }
        public string SHSelectedScript { get; set; }
        public string SHCommandLine { get; set; }
        public string ScriptFileDigest { get; set; }
        public Dictionary<string, string> AutomationPolicySHParams { get; set; }

        /// <summary>
        /// At most this many actions run within SHMaxCountInterval seconds.
        /// </summary>
        public int SHMaxCountInterval { get; set; }
        public int SHCurrentCount { get; set; }

        /// <summary>
        /// Local time the current batch of actions started; null when no batch is open.
        /// </summary>
        public DateTime? SHBatchStartTm { get; set; }

        /// <summary>
        /// Minutes to wait after an action before the task is checked again.
        /// </summary>
        public int PauseAfterSH { get; set; }
        public int MaxPostRetries { get; set; }

        /// <summary>
        /// Seconds between the checks that follow an action.
        /// </summary>
        public int PostRetryInterval { get; set; }
        public int PostRetryCount { get; set; }
        public bool RemediationInProgress { get; set; }
        public T_SelfHealStatus SelfhealStatus { get; set; }

        #endregion

        #region Methods

        public int CompareTo(object obj)
        {
            DTORequest other = obj as DTORequest;
            if (other == null)
            {
                return 1;
            }
            int result = this.actualScanInterval.CompareTo(other.actualScanInterval);
            return result != 0 ? result : this.TaskID.CompareTo(other.TaskID);
        }

        private int GetInt(string key)
        {
            object value = this.taskParameter[key];
            return value == null ? 0 : Convert.ToInt32(value.ToString().Trim());
        }

        #endregion
    }
}
