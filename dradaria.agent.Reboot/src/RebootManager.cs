/*
 * Keeps reboot requests by type, saves them in the appliance config, and every two minutes decides
 * whether to start RebootMessage.exe to announce or carry out a reboot. Requests arrive through
 * SetReboot, which updates the shared request cache and the pending list; the list is stored as
 * "NAME|action" pairs with a UTC timestamp and is reread at start, where it is dropped if the
 * system has booted since that timestamp. Each timer tick calls RebootRequired: under
 * AlwaysAllowReboot any request made since the last boot allows a reboot; under RebootIsScheduled
 * only a request inside a cron-defined window does, and a schedule can also force a reboot in its
 * window; any other type allows none. The tick then applies the delay: it launches the message
 * program, waits while that program runs, and launches it again with "true" once the delay has
 * passed. datalock guards Start, SetReboot and the fire-time calculation.
 */
using Quartz;
using System;
using System.IO;
using System.Timers;
using log4net;
using dradaria.agent.framework;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using dradaria.agent.framework.Configuration;

using System.Threading;
using System.Globalization;
using dradaria.agent.framework.util;

namespace dradaria.agent.Reboot
{
    public class RebootManager
    {
        /// <summary>
        /// Names used both as the type field of each persisted "NAME|action" entry and as the first
        /// argument passed to RebootMessage.exe; changing one makes entries already saved under the
        /// old text unreadable.
        /// </summary>
        public const string RSM_NAME = "RSM_NAME";
        public const string ES_NAME = "ES_NAME";
        public const string IBackUp_NAME = "IBackUp_NAME";
        public const string NET4Install_NAME = "NET4Install_NAME";
        public const string PATCH_MANAGEMENT = "PATCH_MANAGEMENT";
        /// <summary>
        /// Never stored in the pending list; RebootRequired hands it out only as the type name for
        /// a reboot forced by a schedule.
        /// </summary>
        public const string EXPLICIT_REBOOT_SCHEDULED = "EXPLICIT_REBOOT_SCHEDULED";

        /// <summary>
        /// Static and assigned in Start, so every logging method depends on Start having run; the
        /// private constructor makes that happen for the singleton.
        /// </summary>
        static AgentLog logger;
        /// <summary>
        /// Its Enabled flag is what Start and InitializeTimer test, so the Elapsed handler is
        /// hooked only once.
        /// </summary>
        static System.Timers.Timer RebootTimer = new System.Timers.Timer();

        public static RebootManager Instance
        {
            get { return _rManager; }
        }

        /// <summary>
        /// Static initializers run in text order, so RebootTimer above already exists when this
        /// constructor calls Start; moving this field above it would leave Start reading a null
        /// timer. The first access to Instance therefore starts the timer and loads the saved
        /// requests.
        /// </summary>
        private static readonly RebootManager _rManager = new RebootManager();

        /// <summary>
        /// Job of a reboot window's cron trigger. When it fires, the pending reboot requests are
        /// checked against the window and acted on, as the two-minute timer does.
        /// </summary>
        public class RebootTask : IStatefulJob
        {
            /// <summary>
            /// Quartz builds the job from the type given in JobDetail, which needs this public
            /// parameterless constructor.
            /// </summary>
            public RebootTask() { }

            public void Execute(JobExecutionContext context)
            {
                // Passes null arguments; RebootTimer_Elapsed reads neither its sender nor its
                // event arguments, so this runs exactly the timer's check.
                RebootManager.Instance.RebootTimer_Elapsed(this, null);
            }
        }

        /// <summary>
        /// Taken by Start, SetReboot and GetPreviousFireTimeUtc.
        /// </summary>
        private object datalock = new object();
        /// <summary>
        /// Local time from which the reboot delay is measured; set on the first tick that finds a
        /// reboot required and reset whenever the message program is found not running.
        /// </summary>
        private DateTime? FirstRebootMessageAt = null;
        
        /// <summary>
        /// Requests in arrival order with at most one per RebootDataType when added through
        /// SetPendingReboot; this is the list saved to ApplianceConfig and rebuilt by
        /// ReadPendingReboots.
        /// </summary>
        private List<RebootData> pendingRebootsList = new List<RebootData>();
        
        /// <summary>
        /// Created together on the first GetPreviousFireTimeUtc call and then reused.
        /// </summary>
        private ISchedulerFactory stdSchedulerFactory;
        private IScheduler scheduler;

        /// <summary>
        /// Used for logging and for storing ForceRebootRequestedDateUTC, which is read back with
        /// ParseExact; changing it makes dates already saved in the old format fail to parse.
        /// </summary>
        private string DATE_FORMAT = "yyyy-MMM-dd HH:mm:ss tt";

        private RebootManager()
        {
            Start();
        }

        public void Start()
        {
            lock (datalock)
            {
                // Makes Start idempotent: once the timer is enabled, later calls neither re-read
                // the config nor add a second Elapsed handler.
                if (!RebootManager.RebootTimer.Enabled)
                {
                    //initialize the timer
                    this.InitializeTimer();

                    //Initialize the logger
                    logger = new dradaria.agent.framework.AgentLog(LogManager.GetLogger(typeof(RebootManager)), null, null);

                    // The first tick comes two minutes after InitializeTimer enables the timer, so
                    // the logger and this list are ready before the handler runs.
                    ReadPendingReboots();

                    logger.GlobalTrace(" -- START -- Started Reboot Manager.");
                }
            }
        }

        /// <summary>
        /// Rebuilds pendingRebootsList from the config string of comma-separated "NAME|action"
        /// pairs; for example "ES_NAME|a,RSM_NAME|b" gives an ES and an RSM entry. An exception is
        /// logged and leaves whatever was added before it.
        /// </summary>
        private void ReadPendingReboots()
        {
            try
            {

                // Converted to UTC because the saved timestamp is raw UTC ticks written by
                // SavePendingReboots.
                DateTime systemStartupTimeUTC = SystemTicks.GetSystemStartupTime().ToUniversalTime();
                long lastPendingRebootTS = ApplianceConfig.Instance.GetPendingRebootTS();
                // Zero means no timestamp is stored or a previous read cleared it; the stored
                // string, if any, is then read without the boot check.
                if (lastPendingRebootTS > 0)
                {
                    DateTime lastPendingRebootUTC = new DateTime(lastPendingRebootTS, DateTimeKind.Utc);
                    logger.GlobalTraceFormat("ReadPendingReboots: systemStartupTimeUTC = {0}, lastPendingRebootUTC = {1}", systemStartupTimeUTC, lastPendingRebootUTC);

                    // if the pending reboot happened BEFORE the system last came up, then there can be no pending reboot -- 
                    //just assume the system was rebooted at our last pending reboot
                    if (systemStartupTimeUTC > lastPendingRebootUTC)
                    {
                        logger.GlobalTrace("ReadPendingReboots: system has rebooted - clearing pending reboots");
                        pendingRebootsList = new List<RebootData>();

                        // clear the tracking pending reboot
                        ApplianceConfig.Instance.SetPendingRebootTS(0);
                        // Clearing both the string and the timestamp and saving means the next
                        // start finds nothing to restore. Example: list saved at 09:00 UTC, system
                        // up since 09:30 UTC, so the requests count as served by that boot.
                        ApplianceConfig.Instance.SetPendingReboots(string.Empty);
                        ApplianceConfig.Instance.Save();
                        return;
                    }
                }

                // Drops entries already loaded, so a repeated read replaces the list rather than
                // appending to it.
                if (pendingRebootsList != null && pendingRebootsList.Count > 0)
                {
                    pendingRebootsList = new List<RebootData>();
                }

                // Reached only when no boot has happened since the last save or no timestamp is
                // stored.
                string pendingReboots = ApplianceConfig.Instance.GetPendingReboots();

                if (pendingReboots != null && pendingReboots.Length > 0)
                {
                    // RemoveEmptyEntries skips blank segments, such as one left by a trailing
                    // comma.
                    foreach (String item in pendingReboots.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        String rebootPair = item;
                        String[] rebootdata = rebootPair.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        // Entries that do not split into exactly one non-empty name and one
                        // non-empty action, such as "ES_NAME|" or "a|b|c", are skipped without
                        // logging.
                        if (rebootdata.Length == 2 &&
                             (!String.IsNullOrEmpty(rebootdata[0]) && !String.IsNullOrEmpty(rebootdata[1])))
                        {
                            RebootDataType rebootType = RebootDataType.ES;
                            bool validData = true;
                            // Exact, case-sensitive match against the constant names; any other
                            // name, including EXPLICIT_REBOOT_SCHEDULED, is logged as an error and
                            // dropped.
                            if (rebootdata[0].CompareTo(ES_NAME) == 0)
                            {
                                rebootType = RebootDataType.ES;
                            }
                            else if (rebootdata[0].CompareTo(IBackUp_NAME) == 0)
                            {
                                rebootType = RebootDataType.IBackUp;
                            }
                            else if (rebootdata[0].CompareTo(RSM_NAME) == 0)
                            {
                                rebootType = RebootDataType.RSM;
                            }
                            else if (rebootdata[0].CompareTo(PATCH_MANAGEMENT) == 0)
                            {
                                rebootType = RebootDataType.PATCH_MANAGEMENT;
                            }
                            else if (rebootdata[0].CompareTo(NET4Install_NAME) == 0)
                            {
                                rebootType = RebootDataType.NET4INSTALL;
                            }
                            else
                            {
                                validData = false;
                                if (logger.IsErrorEnabled)
                                    logger.Error("ReadPendingReboots: undefined datatype");
                            }

                            // Parsed even for entries then dropped; how unknown action text is
                            // handled is up to RebootData.textToAction.
                            RebootDataAction action = RebootData.textToAction(rebootdata[1]);

                            if (validData)
                            {
                                RebootData rdata = new RebootData(rebootType, action);
                                // Duplicate types in the stored string are not filtered here,
                                // unlike in SetPendingReboot.
                                pendingRebootsList.Add(rdata);
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.Error("ReadPendingReboots: an exception occured: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the whole list back as "NAME|action" pairs joined by commas, plus the current UTC
        /// time in ticks, so ReadPendingReboots can tell whether a boot happened since. An empty
        /// list saves an empty string with a fresh timestamp. Failures are logged, not thrown.
        /// </summary>
        private void SavePendingReboots()
        {
            try
            {
                string outputPendingReboots = string.Empty;

                String reboottype = null;
                foreach (RebootData item in pendingRebootsList)
                {
                    if (item.RType == RebootDataType.ES)
                    {
                        reboottype = ES_NAME;
                    }
                    else if (item.RType == RebootDataType.IBackUp)
                    {
                        reboottype = IBackUp_NAME;
                    }
                    else if (item.RType == RebootDataType.PATCH_MANAGEMENT)
                    {
                        reboottype = PATCH_MANAGEMENT;
                    }
                    else if (item.RType == RebootDataType.RSM)
                    {
                        reboottype = RSM_NAME;
                    }
                    else if (item.RType == RebootDataType.NET4INSTALL)
                    {
                        reboottype = NET4Install_NAME;
                    }


                    // Each entry gets a trailing comma and the last one is trimmed below: ES then
                    // RSM gives "ES_NAME|a,RSM_NAME|b," and then "ES_NAME|a,RSM_NAME|b".
                    outputPendingReboots = outputPendingReboots + reboottype + "|" + RebootData.actionToText(item.RAction) + ",";

                }
                if (outputPendingReboots.Length > 0 && outputPendingReboots[outputPendingReboots.Length - 1] == ',')
                {
                    outputPendingReboots = outputPendingReboots.Remove(outputPendingReboots.Length - 1);
                }
                logger.GlobalTraceFormat("SavePendingReboots: saving pending reboots [{0}]", outputPendingReboots.ToString());
                ApplianceConfig.Instance.SetPendingReboots(outputPendingReboots);
                DateTime nowUTC = DateTime.UtcNow;
                // The timestamp moves on every save, so the list survives restarts only until the
                // first boot after its latest change.
                ApplianceConfig.Instance.SetPendingRebootTS(nowUTC.Ticks);
                ApplianceConfig.Instance.Save();

            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.Error("SavePendingReboots: an exception occured: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the request only when no entry of the same RType exists; a repeat leaves the
        /// earlier entry and its action in place and writes nothing. Only an actual addition
        /// rewrites the config. SetReboot calls this under datalock; the method takes no lock
        /// itself.
        /// </summary>
        public void SetPendingReboot(RebootData ReqData)
        {
            try
            {
                if (pendingRebootsList != null)
                {
                    foreach (RebootData rdata in pendingRebootsList)
                    {
                        if (rdata.RType == ReqData.RType)
                        {
                            return;
                        }
                    }

                    pendingRebootsList.Add(ReqData);
                    SavePendingReboots();
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(" *** ERROR *** Failed to set pending reboot. Error: {0}", ex.Message);
            }

        }


        /// <summary>
        /// Entry point for new reboot requests. Under datalock the cache entry for the type is
        /// replaced by the newest request, while the pending list keeps the first request per type.
        /// </summary>
        public void SetReboot(RebootData ReqData)
        {
            try
            {

                Dictionary<RebootDataType, RebootData> tempRebootData = RebootDataCache.Instance.CachedRebootData;

                lock (datalock)
                {
                    logger.GlobalTraceFormat("SetReboot received: saving reboots Type:{0}, Action:{1}", ReqData.RType, ReqData.RAction);

                    // Insert-or-replace, so the cache holds one request per type: the latest.
                    if (RebootDataCache.Instance.CachedRebootData.ContainsKey(ReqData.RType))
                    {
                        RebootDataCache.Instance.CachedRebootData[ReqData.RType] = ReqData;
                    }
                    else
                    {
                        RebootDataCache.Instance.CachedRebootData.Add(ReqData.RType, ReqData);
                    }

                    // Inside the same lock, so the cache and the saved list change together.
                    SetPendingReboot(ReqData);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(" *** ERROR *** Failed to set reboot. Error: {0}", ex.Message);
            }
        }

        private void InitializeTimer()
        {

            // Create a timer with a two minute interval. 
            if (!RebootManager.RebootTimer.Enabled)
            {
                // 120000 ms is two minutes; AutoReset makes the timer fire every two minutes
                // instead of once.
                RebootManager.RebootTimer.Interval = 120000;
                RebootManager.RebootTimer.Enabled = true;
                // Hook up the Elapsed event for the timer.
                RebootManager.RebootTimer.Elapsed += new ElapsedEventHandler(RebootTimer_Elapsed);
                RebootManager.RebootTimer.AutoReset = true;
            }

        }

        /// <summary>
        /// Tick handler, also run by RebootTask. Once RebootRequired says yes, the delay decides
        /// when RebootMessage.exe is launched and with what second argument: "true" when there is
        /// no delay or the wait is over, "false" when a wait starts. Exceptions are logged and the
        /// tick ends.
        /// </summary>
        private void RebootTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                string _Type = null;
                // Only a starting value; RebootRequired overwrites it through its out parameter,
                // possibly with a schedule's own delay.
                int rebootDelay = ApplianceConfig.Instance.RebootDelayMinutes;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("**********************************************");
                    logger.Debug(" -- STARTING to check if reboot is required -- ");
                    logger.Debug("**********************************************");
                    logger.Debug("");
                    logger.DebugFormat("Reboot Type: {0}", ApplianceConfig.Instance.RebootType.ToString());
                    logger.Debug("");
                }
                bool rebootRequired = RebootRequired(out _Type, out rebootDelay);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("**********************************************");
                    logger.Debug(" -- FINISHED checking if reboot is required -- ");
                    logger.Debug("**********************************************");
                }
                if (rebootRequired)
                {
                    // Set only if empty; the wait is measured from here unless the branch below
                    // restarts it.
                    if (!FirstRebootMessageAt.HasValue)
                    {
                        FirstRebootMessageAt = DateTime.Now;
                    }

                    string waitTime = "0";

                    // A negative delay keeps the text "0" but takes the waiting branch, where now
                    // is already past the start plus the delay.
                    if (rebootDelay > 0)
                        waitTime = string.Format("{0}", rebootDelay);

                    if (rebootDelay == 0)
                    {
                        logger.GlobalTrace("Condtion: Reboot Delay was set to 0.");
                        // With no delay, every tick that finds a reboot required launches with
                        // "true", whether or not a message program is already running.
                        LaunchRebooter(_Type, "true", waitTime);
                    }
                    else
                    {
                        // Example with a 15-minute delay: the 10:00 tick finds no RebootMessage
                        // process, sets the start to 10:00 and launches with "false" "15"; ticks
                        // from 10:02 to 10:14 see it running and wait; the 10:16 tick launches
                        // with "true" "15". If the program is closed at 10:07, the 10:08 tick
                        // restarts the wait from 10:08.
                        if (AnotherInstanceAvailable())
                        {
                            if (DateTime.Now >= FirstRebootMessageAt.Value.AddMinutes(rebootDelay))
                            {
                                logger.GlobalTrace("Condtion 'DateTime.Now >= FirstRebootMessageAt.Value.AddMinutes(ApplianceConfig.Instance.RebootDelayMinutes)' matched.");
                                LaunchRebooter(_Type, "true", waitTime);
                            }
                            else
                            {
                                logger.GlobalTrace("Condtion 'DateTime.Now >= FirstRebootMessageAt.Value.AddMinutes(ApplianceConfig.Instance.RebootDelayMinutes)' not matched.");
                            }
                        }
                        else
                        {
                            // No message program is running, for the first time or because it was
                            // closed, so the wait starts again from now.
                            FirstRebootMessageAt = DateTime.Now;
                            LaunchRebooter(_Type, "false", waitTime);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(" *** ERROR *** Failed in process reboot timer method. Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Starts RebootMessage.exe from the agent's base directory with three space-separated
        /// arguments: type name, "true" or "false", and delay in minutes. Disposing the Process
        /// object only releases this side's handle; the started program keeps running.
        /// </summary>
        private void LaunchRebooter(string _Type, string WaitTimeReached, string WaittimeInMinutes)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RebootMessage.exe"),
                ErrorDialog = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                Arguments = _Type + " " + WaitTimeReached + " " + WaittimeInMinutes
            };

            // Start the reboot process
            if (logger.IsDebugEnabled)
                logger.Debug("Starting reboot process with CreateNoWindow: true");
            using (Process rebootProcess = new Process())
            {
                rebootProcess.StartInfo = startInfo;
                rebootProcess.Start();
            }
        }

        /// <summary>
        /// Decides whether a reboot may start now and returns the type name and delay to use. The
        /// first pass checks each known request against RebootType; the second pass, in scheduled
        /// mode only, checks for a forced reboot. On an exception it returns false with a null name
        /// and zero delay.
        /// </summary>
        private bool RebootRequired(out string _TypeName, out int outRebootDelay)
        {
            try
            {
                // Starts from the cached requests; pending-list entries of a type not yet present
                // are added below, so a type present in both keeps the cached entry.
                DictionarySerializable<RebootDataType, RebootData> tempRebootData = RebootDataCache.Instance.CachedRebootData;
                DateTime systemStartupTime = SystemTicks.GetSystemStartupTime();
                // If nothing allows a reboot, the name returned is that of the last request
                // examined, or null when there were none.
                _TypeName = null;

                if (pendingRebootsList != null && pendingRebootsList.Count > 0)
                {
                    foreach (RebootData item in pendingRebootsList)
                    {
                        if (item != null && !tempRebootData.ContainsKey(item.RType))
                        {
                            tempRebootData.Add(item.RType, item);
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Successful adding pending RebootData  RType {0}.", item.RType);
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("RebootData with RType {0} already exists.", item.RType);
                            }
                        }
                    }
                }
                // Retrieve user configured delay that will be set in the reboot message.
                outRebootDelay = ApplianceConfig.Instance.RebootDelayMinutes;

                if (tempRebootData.Values != null && tempRebootData.Values.Count > 0)
                {
                    foreach (var data in tempRebootData.Values)
                    {

                        if (data.RType == RebootDataType.ES)
                        {
                            _TypeName = ES_NAME;
                        }
                        else if (data.RType == RebootDataType.IBackUp)
                        {
                            _TypeName = IBackUp_NAME;
                        }
                        else if (data.RType == RebootDataType.PATCH_MANAGEMENT)
                        {
                            _TypeName = PATCH_MANAGEMENT;
                        }
                        else if (data.RType == RebootDataType.RSM)
                        {
                            _TypeName = RSM_NAME;
                        }
                        else if (data.RType == RebootDataType.NET4INSTALL)
                        {
                            _TypeName = NET4Install_NAME;
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Processing RebootData: Type: {0}, Action: {1}, RequestTime: {2}", _TypeName, data.RAction.ToString(), data.ReqDtTm);
                        }

                        // Any request made since the current boot allows a reboot at once; older
                        // ones count as served by that boot. Example: startup 08:00, request 09:15
                        // gives true; request 07:50 is not allowed.
                        if (ApplianceConfig.Instance.RebootType == ApplianceConfig.RebootManagerType.AlwaysAllowReboot)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Checking if reboot can be initiated. ( AlwaysAllowReboot option )");
                                logger.DebugFormat("Agent Request Time:   {0}", data.ReqDtTm.ToString(DATE_FORMAT));
                                logger.DebugFormat("System Startup Time:  {0}", systemStartupTime.ToString(DATE_FORMAT));
                            }
                            // DateTime comparison uses ticks and ignores Kind, so this relies on
                            // ReqDtTm being in the same zone as the value from
                            // GetSystemStartupTime.
                            if (data.ReqDtTm >= systemStartupTime)
                            {
                                logger.GlobalTraceFormat("RebootRequired: Set to TRUE. Type: {0}, Action: {1}, RequestTime: {2}", _TypeName, data.RAction.ToString(), data.ReqDtTm);
                                return true;
                            }
                            else
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Reboot is not allowed at this moment.");
                                }
                            }
                        }
                        else if (ApplianceConfig.Instance.RebootType == ApplianceConfig.RebootManagerType.RebootIsScheduled)
                        {
                            // Schedules are re-read from config for each request and each window
                            // is checked on its own; the first open window wins. Example: a window
                            // starting 02:00 with RebootDuration 60 ends 03:00, so a request since
                            // boot allows a reboot at 02:30 but not at 03:05.
                            AgentRebootSchedules schedules = GetRebootSchedules();
                            if (schedules != null && schedules.Schedules.Count > 0)
                            {
                                foreach (Schedule schedule in schedules.Schedules)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        LogSchedule(schedule);
                                    }

                                    // Latest window start at or before now; null means it could
                                    // not be computed, which is logged and the schedule is
                                    // skipped.
                                    DateTime? fireTimeUTC = GetPreviousFireTimeUtc(schedule.RebootWindow);
                                    if (fireTimeUTC != null)
                                    {
                                        DateTime currentTimeUTC = DateTime.UtcNow;
                                        DateTime endTimeUTC = fireTimeUTC.Value.AddMinutes(schedule.RebootDuration);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("Checking if reboot can be initiated. ( RebootIsScheduled option )");
                                            logger.DebugFormat("Agent Request Time:            {0}", data.ReqDtTm.ToString(DATE_FORMAT));
                                            logger.DebugFormat("System Startup Time:           {0}", systemStartupTime.ToString(DATE_FORMAT));
                                            logger.DebugFormat("Reboot Window Start Time UTC: {0}", fireTimeUTC.Value.ToString(DATE_FORMAT));
                                            logger.DebugFormat("Reboot Window End Time UTC:   {0}", endTimeUTC.ToString(DATE_FORMAT));
                                            logger.DebugFormat("Current time UTC:              {0}", currentTimeUTC.ToString(DATE_FORMAT));
                                        }
                                        // Both ends of the window are inclusive.
                                        if (data.ReqDtTm >= systemStartupTime &&
                                            DateTime.Compare(currentTimeUTC, fireTimeUTC.Value) >= 0 &&
                                            DateTime.Compare(currentTimeUTC, endTimeUTC) <= 0)
                                        {
                                            // The schedule's delay if set, otherwise 0; replaces
                                            // the config delay assigned above.
                                            outRebootDelay = SelectRebootDelay(schedule);
                                            logger.GlobalTraceFormat("RebootRequired: Set to TRUE. Type: {0}, Action: {1}, RequestTime: {2}", _TypeName, data.RAction.ToString(), data.ReqDtTm);
                                            return true;
                                        }
                                        else
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.DebugFormat("Reboot is not allowed at this moment.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.Error(" *** ERROR *** Failed to compute previous fire time UTC.");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Logged once per request on every tick while the type allows no
                            // request-driven reboot.
                            logger.GlobalTraceFormat(" *** NOTE *** Reboot is not alloed because Reboot Manager Type is: {0}", ApplianceConfig.Instance.RebootType);
                        }
                    }
                }

                // If reboot is scheduled, then also check if explicit reboot has to be forced
                if (ApplianceConfig.Instance.RebootType == ApplianceConfig.RebootManagerType.RebootIsScheduled)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Starting to check if explicit reboot can be initiated.");
                    }

                    // Check if you can force a reboot
                    AgentRebootSchedules schedules = GetRebootSchedules();
                    // Runs whether or not any request exists, so a schedule with ForceReboot alone
                    // can cause a reboot inside its window.
                    if (schedules != null && schedules.Schedules.Count > 0)
                    {
                        foreach (Schedule schedule in schedules.Schedules)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                LogSchedule(schedule);
                            }

                            // Only execute if Force Reboot is enabled
                            if (schedule.ForceReboot)
                            {
                                DateTime? fireTimeUTC = GetPreviousFireTimeUtc(schedule.RebootWindow);
                                if (fireTimeUTC != null)
                                {
                                    DateTime currentTimeUTC = DateTime.UtcNow;
                                    DateTime endTimeUTC = fireTimeUTC.Value.AddMinutes(schedule.RebootDuration);

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Schedule had Force Reboot enabled. Checking if reboot can be initiated. ( RebootIsScheduled option )");
                                        logger.DebugFormat("Reboot Window Start Time UTC: {0}", fireTimeUTC.Value.ToString(DATE_FORMAT));
                                        logger.DebugFormat("Reboot Window End Time   UTC: {0}", endTimeUTC.ToString(DATE_FORMAT));
                                        logger.DebugFormat("Current time             UTC: {0}", currentTimeUTC.ToString(DATE_FORMAT));
                                        logger.DebugFormat("System Start Time        UTC: {0}", systemStartupTime.ToUniversalTime().ToString(DATE_FORMAT));
                                    }

                                    // If system startup was before reboot window, requested during reboot window and requested before window end
                                    if (DateTime.Compare(systemStartupTime.ToUniversalTime(), fireTimeUTC.Value) <= 0 &&
                                        DateTime.Compare(currentTimeUTC, fireTimeUTC.Value) >= 0 &&
                                        DateTime.Compare(currentTimeUTC, endTimeUTC) <= 0)
                                    {
                                        // One forced reboot per window: the first tick inside the
                                        // window records the request time and saves the schedule,
                                        // because GetRebootSchedules returns a fresh deserialized
                                        // copy and changes to it are otherwise lost. Example:
                                        // window 02:00 to 03:00, system up since the previous
                                        // evening; the 02:01 tick sets the flag and returns true.
                                        if (!schedule.ForceRebootRequested)
                                        {
                                            schedule.ForceRebootRequested = true;
                                            schedule.ForceRebootRequestedDateUTC = currentTimeUTC.ToString(DATE_FORMAT);
                                            SaveScheduleToConfigFile(schedule);

                                            logger.GlobalTraceFormat("RebootRequired. Explicit Reboot Check. Reboot will be requested.");
                                            outRebootDelay = SelectRebootDelay(schedule);
                                            _TypeName = EXPLICIT_REBOOT_SCHEDULED;
                                            return true;
                                        }
                                        else if (schedule.ForceRebootRequested && !String.IsNullOrEmpty(schedule.ForceRebootRequestedDateUTC))
                                        {
                                            // Parsed with the current culture, as ToString used
                                            // when saving, since "MMM" and "tt" depend on culture.
                                            // Startup is converted to UTC to match the stored UTC
                                            // text, since Compare ignores Kind. While no boot has
                                            // happened since the recorded request, each tick in
                                            // the window returns true again.
                                            DateTime reqDateTimeUTC = DateTime.ParseExact(schedule.ForceRebootRequestedDateUTC, DATE_FORMAT, CultureInfo.CurrentCulture);
                                            DateTime systemStartTimeUTC = systemStartupTime.ToUniversalTime();

                                            if (DateTime.Compare(systemStartTimeUTC, reqDateTimeUTC) <= 0)
                                            {
                                                logger.GlobalTraceFormat("RebootRequired. Explicit Reboot Check. Reboot will be requested.");
                                                outRebootDelay = SelectRebootDelay(schedule);
                                                _TypeName = EXPLICIT_REBOOT_SCHEDULED;
                                                return true;
                                            }
                                        }

                                        // Reached when the machine has booted since the recorded
                                        // request but its startup is still not after the window
                                        // start.
                                        logger.GlobalTraceFormat("Reboot window for this schedule already had explicit reboot. Explicit reboot will not be requested.");
                                    }
                                    else
                                    {
                                        // Outside the window the flag is cleared and saved so the
                                        // next window can force a reboot again; writing only when
                                        // the flag was set avoids a config write on every tick.
                                        if (schedule.ForceRebootRequested)
                                        {
                                            schedule.ForceRebootRequested = false;
                                            schedule.ForceRebootRequestedDateUTC = String.Empty;
                                            SaveScheduleToConfigFile(schedule);
                                        }
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("Reboot is not allowed at this moment.");
                                        }
                                    }
                                }
                                else
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.Error(" *** ERROR *** Failed to compute previous fire time UTC.");
                                    }
                                }
                            }
                            else
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Schedule had Force Reboot disabled. Reboot will not be requested for this schedule.");
                                }
                            }
                        }
                    }
                }
                // False with the type name of the last request examined and the delay last
                // assigned.
                return false;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(" *** ERROR *** Failed to check if reboot required. Reboot will not be allwed. Error: {0}", ex.Message);
            }

            _TypeName = null;
            outRebootDelay = 0;
            return false;
        }

        private void LogSchedule(Schedule schedule)
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat(" *** Procesing Schedule *** ");
                logger.DebugFormat("Force Reboot:     {0}", schedule.ForceReboot);
                logger.DebugFormat("Reboot Delay:     {0}", schedule.RebootDelay);
                logger.DebugFormat("Reboot Delay Set: {0}", schedule.RebootDelaySet);
                logger.DebugFormat("Reboot Duration:  {0}", schedule.RebootDuration);
                logger.DebugFormat("Reboot Window:    {0}", schedule.RebootWindow);
                logger.DebugFormat("Force Reboot Requested:          {0}", schedule.ForceRebootRequested);
                logger.DebugFormat("Force Reboot Requested Date UTC: {0}", schedule.ForceRebootRequestedDateUTC);
                logger.DebugFormat("");
            }
        }

        /// <summary>
        /// Writes one schedule back into the JSON in RebootSchedules: each stored schedule whose
        /// ScheduleID matches, ignoring case, is replaced; if none matches, nothing changes but the
        /// config is still rewritten. A null or empty stored list becomes a list of just this
        /// schedule. With no catch here, exceptions reach the caller's handler.
        /// </summary>
        private void SaveScheduleToConfigFile(Schedule IN_schedule)
        {
            // Get Schedules
            AgentRebootSchedules savedSchedules = JsonConvert.DeserializeObject<AgentRebootSchedules>(ApplianceConfig.Instance.RebootSchedules);

            // Find and update the correct schedule
            if (savedSchedules.Schedules != null && savedSchedules.Schedules.Count > 0)
            {
                for (int index = 0; index < savedSchedules.Schedules.Count; index++)
                {
                    if (savedSchedules.Schedules[index].ScheduleID.Equals(IN_schedule.ScheduleID, StringComparison.OrdinalIgnoreCase))
                    {
                        savedSchedules.Schedules[index] = IN_schedule;
                    }
                }
            }
            else
            {
                savedSchedules.Schedules = new List<Schedule>();
                savedSchedules.Schedules.Add(IN_schedule);
            }

            // Serialize
            string updatedScheduleString = JsonConvert.SerializeObject(savedSchedules, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

            // Save schedule to Config File
            ApplianceConfig.Instance.RebootSchedules = updatedScheduleString;
            ApplianceConfig.Instance.Save();
        }

        /// <summary>
        /// The schedule's delay when RebootDelaySet is true, otherwise 0 rather than the config
        /// delay; the config delay is returned only after an exception.
        /// </summary>
        private int SelectRebootDelay(Schedule schedule)
        {
            try
            {
                // Reboot should either use the delay from the schedule
                if( schedule.RebootDelaySet )
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Setting Reboot Delay to: {0}", schedule.RebootDelay);
                    }
                    return schedule.RebootDelay;
                }
                
                // Or no delay
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Setting Reboot Delay to: 0 because RebootDelaySet was: {0}", schedule.RebootDelaySet);
                }
                return 0;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(" *** ERROR *** Failed to select reboot delay. Error: {0}", ex.Message);
            }
            return ApplianceConfig.Instance.RebootDelayMinutes;
        }

        /// <summary>
        /// Returns the start of the cron expression's most recent window, its latest fire time at
        /// or before now, or null after logging when the expression cannot be used. The temporary
        /// job only gives a trigger whose next two fire times set the search step.
        /// </summary>
        private DateTime? GetPreviousFireTimeUtc(string scheduleAsCron)
        {
            // Check if reboot is allowed to this time
            lock (datalock)
            {
                try
                {
                    // Initialize scheduler
                    if( scheduler == null && stdSchedulerFactory == null )
                    {
                        stdSchedulerFactory = new Quartz.Impl.StdSchedulerFactory();
                        scheduler = stdSchedulerFactory.GetScheduler();
                        scheduler.Start();
                    }

                    // Fixed names allow one such job at a time; the lock and the DeleteJob below
                    // keep one call's job from colliding with the next.
                    String jobName = "jobName";
                    String groupName = "groupName";
                    String triggerName = "triggerName";

                    JobDetail job = new JobDetail(jobName, groupName, typeof(RebootManager.RebootTask));
                    CronTrigger cronTrigger = new CronTrigger(triggerName, groupName, jobName, groupName, scheduleAsCron);

                    scheduler.ScheduleJob(job, cronTrigger);

                    DateTime? fireTimeUTC = cronTrigger.GetNextFireTimeUtc();
                    // A cron with fewer than two upcoming fires leaves one of these null, so
                    // .Value below throws and the catch returns null.
                    DateTime? endTimeUTC = cronTrigger.GetFireTimeAfter(fireTimeUTC);
                    // The gap between the next two cron fire times is the first search step back
                    // from now. The step doubles until a fire at or before now is found, and the
                    // search then walks forward to the latest fire at or before now.
                    TimeSpan rebootDuration = endTimeUTC.Value - fireTimeUTC.Value;
                    DateTime? previousFireTime = FindPreviousFireTimeUtc(scheduleAsCron, rebootDuration);

                    scheduler.DeleteJob(jobName, groupName); // Delete Job after schedule calculation. As it was not intended to be added for a long time

                    return previousFireTime;
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** Failed to get next fire time UTC. Error: {0}", ex.Message);
                    }
                }

                // If control reaches here, something went wrong (and error was logged)
                return null;
            }
        }

        /// <summary>
        /// Example, cron at 02:00 Monday to Friday, now Sunday 10:00, step 24 h: now minus 24 h and
        /// minus 48 h both lead to Monday 02:00, after now; minus 96 h (Wednesday 10:00) gives
        /// Thursday 02:00. The forward walk then moves to Friday 02:00 and stops because Monday
        /// 02:00 is after now, returning Friday 02:00.
        /// </summary>
        private static DateTime? FindPreviousFireTimeUtc(string scheduleAsCron, TimeSpan step)
        {
            CronExpression cronExpression = new CronExpression(scheduleAsCron);
            DateTime nowUTC = DateTime.UtcNow;
            // First fire after now minus the step; if that is still after now, the step was too
            // short.
            DateTime? candidate = cronExpression.GetTimeAfter(nowUTC - step);
            while (candidate.HasValue && candidate.Value > nowUTC)
            {
                // Doubling keeps the number of tries near log2 of the gap needed. If the step
                // reaches past DateTime.MinValue the subtraction throws, which
                // GetPreviousFireTimeUtc catches.
                step = step + step;
                candidate = cronExpression.GetTimeAfter(nowUTC - step);
            }
            if (!candidate.HasValue)
            {
                return null;
            }
            // The doubling can land several fires early, so this walks forward to the last fire at
            // or before now.
            DateTime? next = cronExpression.GetTimeAfter(candidate.Value);
            while (next.HasValue && next.Value <= nowUTC)
            {
                candidate = next;
                next = cronExpression.GetTimeAfter(candidate.Value);
            }
            return candidate;
        }

        /// <summary>
        /// Deserializes RebootSchedules on every call, so each caller gets its own copy; returns
        /// null when the setting is empty or cannot be parsed, the latter logged.
        /// </summary>
        private AgentRebootSchedules GetRebootSchedules()
        {
            try
            {
                AgentRebootSchedules rebootSchedules = null;
                if (!String.IsNullOrEmpty(ApplianceConfig.Instance.RebootSchedules))
                {
                    rebootSchedules = JsonConvert.DeserializeObject<AgentRebootSchedules>(ApplianceConfig.Instance.RebootSchedules);
                }

                return rebootSchedules;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get reboot schedules. Error: {0}", ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Text report of every cached request with the boot time, one block each followed by a
        /// blank line, in the cache's enumeration order, using a day-first date format; an empty
        /// string when the cache holds none.
        /// </summary>
        public string GetPendingRebootDetails()
        {
            string pendingRebootDetails = "";
            String reboottype = "";

            DateTime systemStartupTime = SystemTicks.GetSystemStartupTime();

            foreach (RebootData data in RebootDataCache.Instance.CachedRebootData.Values)
            {
                if (data.RType == RebootDataType.ES)
                {
                    reboottype = ES_NAME;
                }
                else if (data.RType == RebootDataType.IBackUp)
                {
                    reboottype = IBackUp_NAME;
                }
                else if (data.RType == RebootDataType.PATCH_MANAGEMENT)
                {
                    reboottype = PATCH_MANAGEMENT;
                }
                else if (data.RType == RebootDataType.RSM)
                {
                    reboottype = RSM_NAME;
                }
                else if (data.RType == RebootDataType.NET4INSTALL)
                {
                    reboottype = NET4Install_NAME;
                }

                pendingRebootDetails = pendingRebootDetails + (string.Format("TYPE: {0}, ACTION: {1}, REQUEST_TIME: {2}, SYSTEM_STARTUP_TIME: {3}", reboottype, data.RAction.ToString(), data.ReqDtTm.ToString("dd-MMM-yyyy HH:mm:ss"), systemStartupTime.ToString("dd-MMM-yyyy HH:mm:ss")) + "\r\n\r\n");
            }

            return pendingRebootDetails;
        }

        /// <summary>
        /// Name of the first pending-list entry, the earliest request still stored; an empty string
        /// when the list is empty. Reads only the list, not the cache.
        /// </summary>
        public string GetFirstPendingReboot()
        {
            string _Type = string.Empty;
            if (pendingRebootsList != null && pendingRebootsList.Count > 0)
            {
                RebootData data = pendingRebootsList[0];
                if (data.RType == RebootDataType.ES)
                {
                    _Type = ES_NAME;
                }
                else if (data.RType == RebootDataType.IBackUp)
                {
                    _Type = IBackUp_NAME;
                }
                else if (data.RType == RebootDataType.PATCH_MANAGEMENT)
                {
                    _Type = PATCH_MANAGEMENT;
                }
                else if (data.RType == RebootDataType.RSM)
                {
                    _Type = RSM_NAME;
                }
                else if (data.RType == RebootDataType.NET4INSTALL)
                {
                    _Type = NET4Install_NAME;
                }
            }

            return _Type;
        }

        /// <summary>
        /// Checks the pending list, not the cache, so it reflects requests kept across restarts
        /// until a boot after their last save clears them.
        /// </summary>
        public bool IsRebootPending(RebootDataType _RebootDataType_In)
        {

            if (logger.IsInfoEnabled)
                logger.InfoFormat("Checking if reboot pending for reason:{0}", _RebootDataType_In.ToString());

            foreach (RebootData data in pendingRebootsList)
            {
                if (data.RType == _RebootDataType_In)
                {
                    return true;
                }

            }
            if (logger.IsInfoEnabled)
                logger.InfoFormat("No reboot pending for reason:{0}", _RebootDataType_In.ToString());
            return false;
        }

        /// <summary>
        /// True when any process named RebootMessage is running, whoever started it;
        /// GetProcessesByName takes the name without ".exe".
        /// </summary>
        private bool AnotherInstanceAvailable()
        {
            bool available = false;

            Process[] processesByName1 = Process.GetProcessesByName("RebootMessage");

            int processCountByName1 = processesByName1.Length;

            if (processCountByName1 > 0)
                available = true;

            return available;
        }
    }
}
