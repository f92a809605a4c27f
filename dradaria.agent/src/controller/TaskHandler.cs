/*
 * Keeps the agent's task tables for scan, action, asset discovery, interface discovery and
 * mVeritasDiscoTaskTable, fills them from the server, and hands due tasks to pooled worker
 * threads. Config events from CheckConfigAdapter and UpdateProfilesConfig are queued onto the
 * GetConfig thread. There, ExecuteGetConfig fetches and applies each config type, raises
 * ConfigUpdated, and then calls ExecuteUpdateTasks to refresh the tables. ProcessTasks is public
 * and called from outside; it locks each table in turn, lets DoWork dispatch due tasks, and
 * removes the invalid ones through TaskCleanUp. The Started and Update fields carry pending
 * refresh work from one call to the next.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.rpc;
using dradaria.agent.factory;
using dradaria.agent.framework.util;
using dradaria.agent.IntegratedBackupMaintenance;
using EndpointSecurity;
using RemoteControl;
using ApprovalsMngr = dradaria.agent.framework.PatchManagement.Managers.ApprovalsMngr;
using Newtonsoft.Json;
using dradaria.agent.Reboot;
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.AVDefenderMaintenance;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Each Hashtable field is also the lock object that guards it. ExecuteUpdateTasks writes to
    /// the tables on the GetConfig thread, while ProcessTasks, GetDTORequest and the callers of the
    /// public table getters can reach the same tables from other threads.
    /// </summary>
    public class TaskHandler
    {
        /// <summary>
        /// Stays false until a call to ExecuteUpdateTasks reaches its end or the unmanaged-agent
        /// return. While it is false, the legacy isConfigRequired query is skipped, the restart
        /// message is sent and state priority is fetched. A call that returns early because the
        /// status is not Normal or Conflict leaves it false, so those first-start steps repeat on
        /// the next call.
        /// </summary>
        private bool mStarted = false;
        /// <summary>
        /// Each Started flag is passed to its Update method as changedOnly. It stays false, so a
        /// full list is requested, until that update reports success. After that, only new or
        /// changed entries are asked for.
        /// </summary>
        private bool mScanTaskStarted = false;
        private bool mActionTaskStarted = false;
        private bool mAssetTaskStarted = false;
        private bool mInterfaceTaskStarted = false;
        private bool mVeritasDiscoTaskStarted = false;
        private bool applianceConfigurationUpdateRetry = false;

        /// <summary>
        /// True when no apps-update asset task is tracked, so UpdateAssetDiscoTaskList may add one.
        /// Adding the task clears the flag. A change-only update sets it again and clears it only
        /// when it finds the task and the interval is still positive.
        /// </summary>
        private bool mInitAppsUpdateDiscovery = true;

        private bool mApplianceUpdate = false;
        /// <summary>
        /// These flags record refresh work reported by isConfigRequired. ExecuteUpdateTasks only
        /// sets them to true, and each is cleared only after the matching refresh succeeds. A
        /// failed refresh is therefore retried on the next call, even if the server no longer
        /// reports the change.
        /// </summary>
        private bool mScanmoduleUpdate = false;
        private bool mScantaskUpdate = false;
        private bool mActiontaskUpdate = false;
        private bool mDiscoveryjobUpdate = false;
        private bool mModuleDllsUpdate = false;
        private bool mStatePriorityUpdate = false;

        /// <summary>
        /// Scan tasks keyed by the task ID string. The module upgrade task is added here too.
        /// GetDTORequest, which TaskRequestTableAdapter calls through its delegate, reads this
        /// table by plain TaskID.
        /// </summary>
        private Hashtable mTaskTable = new Hashtable();
        /// <summary>
        /// Remediation actions keyed by the TaskID of the built request. ProcessTasks does not walk
        /// this table; it is only filled by UpdateActionTask and returned by GetActionTaskTable.
        /// </summary>
        private Hashtable mActionTable = new Hashtable();
        /// <summary>
        /// Asset discovery tasks keyed by AssetJobID, plus the Simple-deploy entries: "0_Simple",
        /// the one-time task and the apps-update task, whose keys are TaskID plus suffix.
        /// </summary>
        private Hashtable mAssetTaskTable = new Hashtable();
        private Hashtable mInterfaceTaskTable = new Hashtable();
        private Hashtable mVeritasDiscoTaskTable = new Hashtable();
        /// <summary>
        /// Supplies the worker threads that DoWork hands due tasks to. A null worker from
        /// getWorkerThread is treated the same as a busy pool.
        /// </summary>
        private NThreadPool mThreadPool = null;

        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TaskHandler)));

        /// <summary>
        /// Started and stopped together with getConfigThread; the obsolete UpdateTasks is the only
        /// code that enqueues onto it.
        /// </summary>
        private TriggeredThreadUsingDelegates updateTasksThread;
        /// <summary>
        /// Serializes all config work. Config events, profile refreshes and the task refresh that
        /// follows them each run one batch at a time on this thread.
        /// </summary>
        private TriggeredThreadUsingDelegates getConfigThread;

        /// <summary>
        /// Application compliance scan interval in minutes, -1 until the first Simple-deploy job
        /// sets it. It is a field rather than a local, so a job without the interval property keeps
        /// the value left by the previous job or call.
        /// </summary>
        private int scanInterval = -1;

        /// <summary>
        /// Connects the request adapter, the two worker threads and the status and config events.
        /// The GetConfig thread handles every config change, so events are applied one at a time.
        /// </summary>
        public TaskHandler(NThreadPool pThreadPool)
        {
            this.mThreadPool = pThreadPool;
            // These delegates let TaskRequestTableAdapter look up a scan task by ID and request a
            // profile refresh through this handler's methods.
            TaskRequestTableAdapter.Instance.GetDTORequestDelegateTarget = GetDTORequest;
            TaskRequestTableAdapter.Instance.UpdateProfilesConfigDelegateTarget = UpdateProfilesConfig;

            this.updateTasksThread = new TriggeredThreadUsingDelegates("TH Update Tasks");
            this.updateTasksThread.Logger = logger;

            // Only this thread gets an ExecuteTask handler. Each object it dequeues is passed to
            // ExecuteGetConfig as its argument.
            this.getConfigThread = new TriggeredThreadUsingDelegates("GetConfig");
            this.getConfigThread.Logger = logger;
            this.getConfigThread.ExecuteTask += ExecuteGetConfig;

            // Both subscriptions are made in the constructor, so events raised before Start still
            // reach the Enqueue calls in the handlers below.
            StatusMachine.Instance.NewSessionIdReceived += OnNewSessionIdReceived;
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += OnNewCheckConfigDataReceived;
        }

        /// <summary>
        /// Only the session handler is removed here; the config-data subscription stays in place.
        /// </summary>
        ~TaskHandler()
        {
            StatusMachine.Instance.NewSessionIdReceived -= OnNewSessionIdReceived;
        }

        // Handle when new data is downloaded by the CheckConfigAdapter
        private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, bool isXMPP)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnNewCheckConfigDataReceived - begin");
            }
            // Only the config types are queued. The isXMPP flag is not forwarded, so pushed and
            // polled changes are handled the same way on the GetConfig thread.
            this.getConfigThread.Enqueue(configTypes);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnNewCheckConfigDataReceived - end");
            }
        }

        public void UpdateProfilesConfig()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("UpdateProfilesConfig - begin");
            }
            
            // The single-element array goes through the same ExecuteGetConfig path as a server
            // event. A profile refresh therefore also raises ConfigUpdated for Appliance and runs
            // ExecuteUpdateTasks.
            this.getConfigThread.Enqueue(new CheckConfigAdapter.ConfigType[] { CheckConfigAdapter.ConfigType.EndpointSecurity });

            if (logger.IsInfoEnabled)
            {
                logger.Info("UpdateProfilesConfig - end");
            }
        }

        /// <summary>
        /// Handlers run synchronously on the GetConfig thread, so a slow handler delays the
        /// remaining config types and the task refresh behind it.
        /// </summary>
        internal delegate void ConfigUpdatedEventHandler(CheckConfigAdapter.ConfigType configType);
        internal event ConfigUpdatedEventHandler ConfigUpdated;

        /// <summary>
        /// Runs on the GetConfig worker thread. It applies each config type fetched from the server
        /// in the order received, then raises ConfigUpdated once for Appliance, and then refreshes
        /// the task tables. A null argument only logs and returns, without raising events or
        /// refreshing tasks.
        /// </summary>
        private void ExecuteGetConfig(object arg)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ExecuteGetConfig - begin");
            }

            try
            {
                // The cast requires the queued object to be a ConfigType array. Any other non-null
                // type throws InvalidCastException, which leaves through the finally block without
                // raising the events or refreshing tasks.
                CheckConfigAdapter.ConfigType[] configTypes = (CheckConfigAdapter.ConfigType[])arg;

                if (configTypes == null)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("arg is null - should be a non-null CheckConfigAdapter.ConfigType[].");
                    }
                    return;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Handling the NewCheckConfigDataReceived event with the following config types:");
                    foreach (var nextConfigType in configTypes)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug(" - " + nextConfigType.ToString());
                        }
                    }
                }

                // Types are applied in array order; for [Appliance, Patch], the appliance data is
                // stored before the patch profile. ProcessConfigType catches its own errors, so a
                // failed type does not stop the loop.
                foreach (var nextConfigType in configTypes)
                {
                    ProcessConfigType(nextConfigType);
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteGetConfig - now raising the ConfigUpdated event.");
                }

                // This call should be done regardless of the type of config retrieved.
                ConfigUpdated(CheckConfigAdapter.ConfigType.Appliance);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteGetConfig - now calling ExecuteUpdateTasks.");
                }

                // here, for now, we'll just update all of the T_ config types no matter which one triggered the config action.
                ExecuteUpdateTasks(configTypes);
            }
            finally
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteGetConfig - end");
                }
            }
        }

        /// <summary>
        /// Fetches one config type from the server and sends it to its handler. Every exception is
        /// caught and logged here, so one failing type does not stop the others in the batch. After
        /// a successful dispatch, ConfigUpdated is raised for that type. A null payload returns
        /// early with no event.
        /// </summary>
        private void ProcessConfigType(CheckConfigAdapter.ConfigType nextConfigType)
        {
            try
            {
                // Each type is fetched in its own server call, named by the enum's ToString text.
                // A failure in one type is caught below without losing the others.
                var configData = ServerProxy.Instance.GetConfig(new[] { nextConfigType.ToString() });

                if (configData == null)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("Null config data received for config type {0}.", nextConfigType);
                    }

                    return;
                }

                // Security payloads are left out of the debug dump. T_ConfigArray_ToString masks
                // only values whose key is "ExchangeEmailProtectionPassword" or "token".
                if (nextConfigType == CheckConfigAdapter.ConfigType.AV1Protection ||
                    nextConfigType == CheckConfigAdapter.ConfigType.EndpointSecurity)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Not showing the AV1 Config items for now.");
                    }
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("T_Config values for {0} {1}", nextConfigType, T_ConfigArray_ToString(configData));
                    }
                }

                // Enum value 0 is treated as appliance data in the same way as
                // ConfigType.Appliance.
                if ((int)nextConfigType == 0)
                {
                    DealWithApplianceData(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.Appliance)
                {
                    DealWithApplianceData(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.EndpointSecurity)
                {
                    DealWithEndpointSecurityConfig(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.RemoteSupportManager)
                {
                    DealWithRSMConfigType(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.VNC)
                {
                    DealWithVNCConfigType(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.PatchApproval)
                {
                    // The PatchApproval, Patch, WSUS and AVDefender payloads go straight to their
                    // managers with no local catch. An exception there skips ConfigUpdated for
                    // that type and lands in the catch below.
                    ApprovalsMngr.Instance.ProcessApprovals(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.Patch)
                {
                    PatchManager.PatchManager.Instance.ApplyProfile(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.BackupManager)
                {
                    DealWithIntegratedBackupMaintenaceConfig(configData);
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.WSUSServerConfig)
                    WSUSManager.WSUSConfigManager.GenerateWSUSServerConfig(configData);
                else if (nextConfigType == CheckConfigAdapter.ConfigType.WSUSGroupConfig)
                    WSUSManager.WSUSConfigManager.GenerateWSUSGrpConfig(configData);
                else if (nextConfigType == CheckConfigAdapter.ConfigType.WSUSPatchApproval)
                    WSUSManager.WSUSConfigManager.SubmitPatchApprovals(configData);
                else if (nextConfigType == CheckConfigAdapter.ConfigType.AV1Protection || nextConfigType == CheckConfigAdapter.ConfigType.AVDefender)
                    AVDefenderTasksManager.Instance.ApplyProfile(configData);
                else if (nextConfigType == CheckConfigAdapter.ConfigType.AVDUpdateServer)
                    AVDefenderTasksManager.Instance.ApplyUpdateServer(configData);



                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteGetConfig - now raising the ConfigUpdated event.");
                }

                // Types that match no branch above, such as ScanTask, still raise this event;
                // ScanTask matters later in ExecuteUpdateTasks through the type list. The
                // Appliance, EndpointSecurity, RSM, VNC and backup handlers catch their own
                // errors, so their event fires even when applying failed.
                ConfigUpdated(nextConfigType);
                
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    // Only the message is logged. Nothing in this class retries the failed type;
                    // it is handled again only if it appears in a later batch.
                    logger.ErrorFormat(" **** ERROR: Failed to process config type: {0}  ERROR: {1}", nextConfigType, e.Message);
                }
            }
        }
        private void DealWithRSMConfigType(T_Config[] rsmConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithRSMConfigType - begin");
                }
                // Any exception from the remote control component is logged with its stack and not
                // rethrown, so ProcessConfigType still raises ConfigUpdated for
                // RemoteSupportManager.
                RemoteControlMainentance.Instance.DealWithRSMConfigType(rsmConfigData);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithRSMConfigType - Exception caught: ", e);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithRSMConfigType - end");
                }
            }
        }

        private void DealWithVNCConfigType(T_Config[] vncConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithVNCConfigType - begin");
                }
                // The handling matches the RSM path: a failure is logged here, and the VNC
                // ConfigUpdated event is still raised afterwards.
                RemoteControlMainentance.Instance.DealWithVNCConfigType(vncConfigData);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithVNCConfigType - Exception caught: ", e);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithVNCConfigType - end");
                }
            }
        }

        /// <summary>
        /// Applies the appliance payload. Only the complex values of the first element are read.
        /// "ProbeList" and "MaintenanceScheduleList" are applied directly, and every other keyed
        /// entry becomes a flat key/value pair. The flat pairs are applied in one call at the end,
        /// even when a probe or schedule entry failed, because each of those entries has its own
        /// catch.
        /// </summary>
        private void DealWithApplianceData(T_Config[] applianceConfigData)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("DealWithApplianceData - begin");
            }

            try
            {
                // A null or empty payload applies nothing, not even the flat key/value update.
                // Only element 0 is read. A null complexValues on that element throws, and the
                // outer catch logs it, so the appliance config is left unchanged.
                if (applianceConfigData != null && applianceConfigData.Length > 0)
                {
                    // Collects the plain keyed entries, so they reach AgentConfigManager together
                    // in one UpdateApplianceConfig call after the loop.
                    List<T_ConfigValue> dataTmp = new List<T_ConfigValue>();

                    // Deal with complex values
                    foreach (T_Config tempApplianceConfig in applianceConfigData[0].complexValues)
                    {
                        // Key matching is exact and case-sensitive. A key spelled in any other way
                        // falls through to the flat key/value branch.
                        if (tempApplianceConfig.key1 != null && tempApplianceConfig.key1 == "ProbeList")
                        {
                            try
                            {
                                // The endpoint list is built in full before anything is stored. A
                                // throw while reading probes therefore leaves the previous
                                // ProbeRepositoryEndpoints untouched.
                                List<ProbeRepositoryEndpoint> probeRepositoryEndpointList = new List<ProbeRepositoryEndpoint>();
                                ProbeVersionList probeVersionList = new ProbeVersionList();
                                // Probe entries are read only when the first child is keyed
                                // "probe"; otherwise an empty list is applied, which clears the
                                // endpoints. Each probe expects uri at index 0 and token at index
                                // 1, with probeVersion optional at index 2. A probe with fewer
                                // than two children throws, and that abandons the whole ProbeList
                                // update.
                                if (tempApplianceConfig.complexValues != null && tempApplianceConfig.complexValues.Length > 0 &&
                                    tempApplianceConfig.complexValues[0].key1 == "probe")
                                    foreach (var probe in tempApplianceConfig.complexValues)
                                    {
                                        // first element is mandatory. Second is optional.
                                        string host = null;
                                        // Every probe endpoint gets this fixed port, because the
                                        // payload carries no port.
                                        int port = 10004;
                                        string preSharedKey = null;
                                        string version = null;
                                        // A probe whose first child is not keyed "uri" keeps host
                                        // null and is skipped below, even when it carries a token
                                        // or a version.
                                        if (probe.complexValues[0].key1 == "uri")
                                        {
                                            // Only the first value of each child is read; any
                                            // extra values are ignored.
                                            host = probe.complexValues[0].values[0];
                                        }

                                        // Without a "token" child at index 1, the endpoint is
                                        // still kept but gets no AuthenticationKey.
                                        if (probe.complexValues[1].key1 == "token")
                                        {
                                            preSharedKey = probe.complexValues[1].values[0];
                                        }

                                        if (probe.complexValues.Length > 2 && probe.complexValues[2].key1 == "probeVersion")
                                        {
                                            version = probe.complexValues[2].values[0];
                                        }

                                        // Only probes with a host become endpoints, and versions
                                        // are recorded only for those same probes.
                                        if (host != null)
                                        {
                                            var pre = new ProbeRepositoryEndpoint();
                                            pre.Host = host;
                                            pre.Port = port;
                                            if (preSharedKey != null) pre.AuthenticationKey = preSharedKey;
                                            probeRepositoryEndpointList.Add(pre);

                                            if (!string.IsNullOrEmpty(version))
                                            {
                                                try
                                                {
                                                    if (logger.IsInfoEnabled)
                                                    {
                                                        logger.InfoFormat("DealWithApplianceData:probe {0} {1}", version,host);
                                                    }
                                                    probeVersionList.Add(host, new Version(version));
                                                }
                                                catch (Exception)
                                                {
                                                    // don't do anything but log message beacuse it is not possible to get to this state unless something is not ok on central server.
                                                    // only reason why we need this is version tracking between probes and agents without probes.
                                                    if (logger.IsErrorEnabled)
                                                    {
                                                        logger.ErrorFormat("DealWithApplianceData - Failed {0} to add probe version because format is bad.",version);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // don't do anything but log message beacuse it is not possible get this state unless something is not ok on central server.
                                                // only reason why we need this is version tracking between probes and agents without probes.
                                                if (logger.IsInfoEnabled)
                                                {
                                                    logger.Info(
                                                        "DealWithApplianceData - Failed to add probe version because it was null or empty.");
                                                }
                                            }
                                        }
                                    }
                                //we have to check just before writting because of secondary threads
                                if (ApplianceConfig.Instance.ProbeRepositoryEndpoints == null) ApplianceConfig.Instance.ProbeRepositoryEndpoints = new ProbeRepositoryEndpointList();
                                // The endpoint list is created on demand just before use because
                                // other threads can read ApplianceConfig. The notification is sent
                                // only when SetRange reports a change, but the security component
                                // always receives the new list.
                                probeVersionList.UpdateConfig();
                                bool configChanged = ApplianceConfig.Instance.ProbeRepositoryEndpoints.SetRange(probeRepositoryEndpointList);
                                ApplianceConfig.Instance.Save();

                                if (configChanged)
                                {
                                    AgentConfigManager.NotifyConfigValue("ProbeList", null);
                                }

                                EndpointSecurity.Truprevent.ApplyProbeListChange.set(probeRepositoryEndpointList.ToArray());

                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("Succesfully set the ProbeRepositoriesConfig.");
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.Error("Exception caught trying to get/set the ProbeRepositoriesConfig: ", e);
                                }
                            }
                        }
                        else if (tempApplianceConfig.key1 != null && tempApplianceConfig.key1 == "MaintenanceScheduleList")
                        {
                            try
                            {
                                if (tempApplianceConfig.complexValues != null && tempApplianceConfig.complexValues.Length > 0)
                                {
                                    // A non-empty schedule list enables reboots. An empty list, or
                                    // any parsing error, disables reboots and clears the stored
                                    // schedules and legacy keys.
                                    ApplianceConfig.Instance.AllowReboot = true;

                                    //temporarily save legacy memory keys for UI backwards compatibility
                                    SetLegacyRebootKeys(true); 

                                    // Every parsed record goes into agentRebootSchedules. Records
                                    // whose window marks an immediate reboot also go into
                                    // forceToNowSchedules, so one Schedule object can sit in both
                                    // lists.
                                    AgentRebootSchedules agentRebootSchedules = new AgentRebootSchedules();
                                    agentRebootSchedules.Schedules = new List<Schedule>();

                                    AgentRebootSchedules forceToNowSchedules = new AgentRebootSchedules();
                                    forceToNowSchedules.Schedules = new List<Schedule>();

                                    foreach (var recordConfig in tempApplianceConfig.complexValues)
                                    {
                                        bool forceRebootNow = false;

                                        //record
                                        Schedule schedule = new Schedule();

                                        // Unknown setting keys are ignored, and missing ones keep
                                        // the Schedule defaults. A null settings list on a record,
                                        // or a value that Convert rejects, throws into the catch
                                        // below, which turns reboots off for the whole list.
                                        foreach (var settingConfig in recordConfig.complexValues)
                                        {
                                            if (settingConfig.key1 == "RecordID")
                                            {
                                                schedule.ScheduleID = settingConfig.values[0];
                                            }
                                            else if (settingConfig.key1 == "RebootDelaySet")
                                            {
                                                // Convert.ToBoolean on a string accepts only "True"
                                                // or "False" in any case, and a null value gives
                                                // false. A value such as "1" or "yes" throws, and
                                                // that disables reboots.
                                                schedule.RebootDelaySet = Convert.ToBoolean(settingConfig.values[0]);
                                            }
                                            else if (settingConfig.key1 == "RebootDelay")
                                            {
                                                // Convert.ToInt32 on a string needs a plain integer:
                                                // "5" gives 5 and a null value gives 0, while "5.0"
                                                // or an empty string throws.
                                                schedule.RebootDelay = Convert.ToInt32(settingConfig.values[0]);
                                            }
                                            else if (settingConfig.key1 == "DowntimeOnReboot")
                                            {
                                                schedule.DowntimeOnReboot = Convert.ToBoolean(settingConfig.values[0]);
                                            }
                                            else if (settingConfig.key1 == "ForceReboot")
                                            {
                                                schedule.ForceReboot = Convert.ToBoolean(settingConfig.values[0]);
                                            }
                                            else if (settingConfig.key1 == "RebootWindow")
                                            {
                                                // The window text is stored as received. Only an
                                                // exact match of seven asterisks separated by single
                                                // spaces marks the record as an immediate reboot.
                                                schedule.RebootWindow = settingConfig.values[0];

                                                //is force now?
                                                if (schedule.RebootWindow == "* * * * * * *")
                                                    forceRebootNow = true;

                                            }
                                            else if (settingConfig.key1 == "RebootDuration")
                                            {
                                                schedule.RebootDuration = Convert.ToInt32(settingConfig.values[0]);
                                            }

                                        }

                                        agentRebootSchedules.Schedules.Add(schedule);

                                        if (forceRebootNow)
                                        {
                                            forceToNowSchedules.Schedules.Add(schedule);
                                            forceRebootNow = false;
                                        }

                                    }

                                    // When any schedule is immediate, the reboot becomes a memory
                                    // reboot. Its delay is the largest RebootDelay among the
                                    // immediate schedules that have RebootDelaySet, and the stored
                                    // schedules are cleared. For example, delays of 5 (set) and 10
                                    // (not set) give 5; none set gives 0.
                                    if (forceToNowSchedules.Schedules != null && forceToNowSchedules.Schedules.Count > 0)
                                    {
                                        int currentPendingRebootDelay = 0;
                                        foreach (var s in forceToNowSchedules.Schedules)
                                        {
                                            if (s.RebootDelaySet && s.RebootDelay > currentPendingRebootDelay)
                                            {
                                                currentPendingRebootDelay = s.RebootDelay;
                                            }
                                        }

                                        // An immediate reboot switches to the memory reboot type
                                        // and clears the stored JSON. Any non-immediate schedules
                                        // in the same payload are therefore not stored either.
                                        ApplianceConfig.Instance.RebootType =
                                            ApplianceConfig.RebootManagerType.MemoryReboot;
                                        ApplianceConfig.Instance.RebootDelayMinutes = currentPendingRebootDelay;
                                        ApplianceConfig.Instance.RebootSchedules =
                                            string.Empty;

                                        ApplianceConfig.Instance.Save();
                                    }
                                    else
                                    {
                                        AgentRebootSchedules currentAgentRebootSchedules = null;

                                        // Stored schedules are read back only to carry over
                                        // pending forced-reboot requests. Malformed JSON throws
                                        // into the catch, which disables reboots.
                                        if (!string.IsNullOrEmpty(
                                            ApplianceConfig.Instance.RebootSchedules))
                                        {
                                            currentAgentRebootSchedules =
                                                JsonConvert.DeserializeObject<AgentRebootSchedules>(
                                                    ApplianceConfig.Instance.RebootSchedules);
                                        }

                                        // For each incoming schedule with a matching ID in the
                                        // stored JSON, a pending forced-reboot request is carried
                                        // over only if the window is unchanged (compared
                                        // case-insensitively). A changed window drops the request,
                                        // so it is not fired against a window the user has not
                                        // applied.
                                        if (currentAgentRebootSchedules != null)
                                        {
                                            // Every incoming schedule is compared with every
                                            // stored one. IDs are compared ordinally, and two null
                                            // IDs also count as a match. A null RebootWindow on an
                                            // incoming schedule with a matching ID throws in the
                                            // comparison below, and that disables reboots.
                                            foreach (Schedule schedule in agentRebootSchedules.Schedules)
                                            {
                                                foreach (Schedule currentSchedule in
                                                    currentAgentRebootSchedules.Schedules)
                                                {
                                                    //reboot schedule window and reboot time do not impact status machine, no need to restart or scan
                                                    //store the original reboot and schedule time.
                                                    if (String.Compare(schedule.ScheduleID,
                                                        currentSchedule.ScheduleID) == 0)
                                                    {
                                                        //if user changed reboot window but hadn't applied it yet, do not store reboot and schedule it yet.
                                                        if (!schedule.RebootWindow.Equals(
                                                            currentSchedule.RebootWindow,
                                                            StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            schedule.ForceRebootRequested = false;
                                                            schedule.ForceRebootRequestedDateUTC =
                                                                string.Empty;
                                                        }

                                                        //if user changed reboot window and applied it, we want to store reboot and schedule it.
                                                        else if (schedule.RebootWindow.Equals(
                                                            currentSchedule.RebootWindow,
                                                            StringComparison.OrdinalIgnoreCase) &&
                                                                 currentSchedule.ForceRebootRequested)
                                                        {
                                                            // When the windows match but the stored schedule has
                                                            // no pending request, nothing is copied, and the
                                                            // incoming schedule keeps the values parsed above.
                                                            schedule.ForceRebootRequested =
                                                                currentSchedule.ForceRebootRequested;
                                                            schedule.ForceRebootRequestedDateUTC =
                                                                currentSchedule.ForceRebootRequestedDateUTC;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The Service type is used whenever no schedule is
                                        // immediate, which includes a list made up only of regular
                                        // windows.
                                        ApplianceConfig.Instance.RebootType =
                                            ApplianceConfig.RebootManagerType.Service;
                                        // Null members are left out, so schedules without a forced
                                        // request serialize without those fields.
                                        var newRebootSchedules = JsonConvert.SerializeObject(agentRebootSchedules, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings()
                                        {
                                            NullValueHandling = NullValueHandling.Ignore
                                        });


                                        // The new JSON replaces the stored value in full, so
                                        // stored schedules whose IDs no longer arrive are dropped.
                                        ApplianceConfig.Instance.RebootSchedules =
                                            newRebootSchedules;

                                        ApplianceConfig.Instance.Save();
                                    }
                                }
                                else
                                {
                                    // An empty or missing schedule list turns reboots off. This is
                                    // the same reset that the catch below applies, without the
                                    // error log.
                                    ApplianceConfig.Instance.AllowReboot = false;
                                    ApplianceConfig.Instance.RebootType = ApplianceConfig.RebootManagerType.Disabled;
                                    ApplianceConfig.Instance.RebootSchedules = string.Empty;
                                    ApplianceConfig.Instance.Save();

                                    //temporarily save legacy memory keys for UI backwards compatibility
                                    SetLegacyRebootKeys(false);

                                }
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat(" *** ERROR *** Failed to process Maintenance Schedule List. Error: {0}", ex.Message);
                                }

                                // When the error happens after AllowReboot and the legacy keys
                                // were set to true above, this reverses them, so a partly parsed
                                // list does not leave reboots enabled.
                                ApplianceConfig.Instance.AllowReboot = false;
                                ApplianceConfig.Instance.RebootType = ApplianceConfig.RebootManagerType.Disabled;
                                ApplianceConfig.Instance.RebootSchedules = string.Empty;
                                ApplianceConfig.Instance.Save();

                                //temporarily save legacy memory keys for UI backwards compatibility
                                SetLegacyRebootKeys(false);
                            }
                        }

                        //parse everything else but not maintenancescheduleslist anymore
                        else if (tempApplianceConfig.key1 != null)
                        {
                            try
                            {
                                // A null or empty values array throws here. That key is then
                                // skipped and logged, while the other keys are still applied.
                                T_ConfigValue tempTsConfigValue = new T_ConfigValue();
                                tempTsConfigValue.pKey = tempApplianceConfig.key1;
                                tempTsConfigValue.pValue = tempApplianceConfig.values[0];
                                dataTmp.Add(tempTsConfigValue);
                            }
                            catch (Exception)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat(" *** ERROR *** Failed to add value for key: {0}", tempApplianceConfig.key1);
                                }
                            }
                        }
                        else
                        {
                            // Entries without a key are skipped. They reach neither the flat list
                            // nor the probe or schedule branches.
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(" *** ERROR *** Null key is received in GetConfig(appliance).");
                            }
                        }
                    }

                    // This call is made even when every entry was a probe or schedule list; in
                    // that case an empty array is passed.
                    AgentConfigManager.UpdateApplianceConfig(dataTmp.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught dealing with Appliance config data: ", e);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithApplianceData - end");
                }
            }
        }

        /// <summary>
        /// Mirrors the reboot permission into the older keys that the UI still reads. A failure is
        /// logged so it never interrupts the schedule update.
        /// </summary>
        private void SetLegacyRebootKeys(bool enabled)
        {
            try
            {
                // The four setters run in order, so an exception from one leaves the later keys at
                // their old values.
                AV1Config.Instance.UpgradeAllowReboot = enabled;
                AV1Config.Instance.AllowReboot = enabled;
                ApplianceConfig.Instance.RemoteSupportManagerUpgradeReboot = enabled;
                ApplianceConfig.Instance.RemoteSupportManagerReboot = enabled;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to set legacy reboot keys. Error: {0}", ex.Message);
                }
            }
        }

        private void DealWithEndpointSecurityConfig(T_Config[] endpointSecurityConfigData)
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("DealWithEndpointSecurityConfig - begin");
            }

            try
            {
                // A failure here is logged and not rethrown, so ProcessConfigType still raises
                // ConfigUpdated for EndpointSecurity.
                EndPointSecurityConfiguration.create(endpointSecurityConfigData);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught calling EndPointSecurityConfig.create: ", e);
                }
            }

            if (logger.IsWarnEnabled)
            {
                logger.Warn("DealWithEndpointSecurityConfig - end");
            }
        }

        private void DealWithIntegratedBackupMaintenaceConfig(T_Config[] archiveMaintenaceConfigData)
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("DealWithArchiveMaintenaceConfig - begin");
            }

            try
            {
                // Handled like the security config: a failure is logged here, and the
                // BackupManager ConfigUpdated event is still raised afterwards.
                IntegratedBackupConfigReader.Instance.create(archiveMaintenaceConfigData);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught calling DealWithArchiveMaintenaceConfig.create: ", e);
                }
            }

            if (logger.IsWarnEnabled)
            {
                logger.Warn("DealWithArchiveMaintenaceConfig - end");
            }
        }

        /// <summary>
        /// Converts T_ConfigValue array to string.
        /// </summary>
        /// <param name="configData"></param>
        /// <returns></returns>
        private static string T_ConfigArray_ToString(T_Config[] configData)
        {
            StringBuilder bldr = new StringBuilder();
            // The leading empty line puts the dump on its own line after the log prefix.
            bldr.AppendLine("");
            try
            {
                // A null array throws here. The catch then writes the exception text into the
                // result instead, so building the dump does not make the debug log call fail.
                foreach (T_Config config in configData)
                {
                    string line = string.Empty;

                    if (config.key1 != null)
                    {
                        line += "[key1: " + config.key1 + "]";
                    }

                    if (config.key2 != null)
                    {
                        line += " [key2: " + config.key2 + "]";
                    }

                    if (config.itemtype != null)
                    {
                        line += " [itemtype: " + config.itemtype + "]";
                    }

                    if (config.valuetype != null)
                    {
                        line += " [valuetype: " + config.valuetype + "]";
                    }

                    if (config.agenttype != null)
                    {
                        line += " [agenttype: " + config.agenttype + "]";
                    }

                    if (config.values != null)
                    {
                        foreach (string value in config.values)
                        {
                            if(config.key1 != null && (config.key1.Equals("ExchangeEmailProtectionPassword") || config.key1.Equals("token")))
                            {
                                line += " [value: " + StringUtilities.ReplaceWithStars(value) + "]";
                            }
                            else
                            {
                                line += " [value: " + value + "]";
                            }                           
                        }
                    }

                    if (config.complexValues != null)
                    {
                        // Nested values are rendered recursively and appended to the parent's
                        // line, with each nested entry on its own line and no limit on depth.
                        line += T_ConfigArray_ToString(config.complexValues);
                    }

                    bldr.AppendLine(line);
                }
            }
            catch (Exception e)
            {
                bldr.AppendLine("Exception Caught in T_ConfigArray_ToString(...): " + e.Message);
                bldr.AppendLine(e.StackTrace);
            }
            return bldr.ToString();
        }

        // For testing purposes for now, just create these worker threads and get them running.
        public void Start()
        {
            if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.Start() begin"); }
            try
            {
                // getConfigThread starts first. If updateTasksThread then fails, the exception is
                // rethrown while getConfigThread keeps running.
                this.getConfigThread.Start();
                this.updateTasksThread.Start();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Failed starting the TaskHandler's ThriggeredThreadUsingDelegates: " + e);
                }
                throw;
            }
            
            if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.Start() end"); }
        }

        public void Stop()
        {
            if (logger.IsWarnEnabled) { logger.Warn("TaskHandler.Stop() begin"); }

            // Both threads are stopped in the same order in which Start started them.
            this.getConfigThread.Stop();
            this.updateTasksThread.Stop();

            if (logger.IsWarnEnabled) { logger.Warn("TaskHandler.Stop() end"); }
        }

        /// <summary>
        /// A new session in Normal or Conflict status forces a full config check, so tasks are
        /// reloaded for that session. The proxy type is only logged.
        /// </summary>
        private void OnNewSessionIdReceived(object sender, ServerProxyType ProxyType)
        {
            if (logger.IsInfoEnabled) { logger.InfoFormat("NewSessionIdRecieved: StatusMachine.Instance.Status={0}, ProxyType={1}", StatusMachine.Instance.Status, ProxyType); }

                // A new session is ignored in any status other than Normal and Conflict. The
                // branches below only choose a log line, and every proxy type reaches the
                // CheckConfig call.
                if (StatusMachine.Instance.Status == AgentStatus.Normal || StatusMachine.Instance.Status == AgentStatus.Conflict)
                {
                    if (ProxyType == ServerProxyType.AssestDisco)
                    {
                        if (logger.IsWarnEnabled) logger.Warn("NewSessionIdReceived: AssestDisco");
                    }
                    else if (ProxyType == ServerProxyType.InterfaceDisco)
                    {
                        if (logger.IsWarnEnabled) logger.Warn("NewSessionIdReceived: InterfaceDisco");
                    }
                    else if (ProxyType == ServerProxyType.ScanTask)
                    {
                        if (logger.IsWarnEnabled) logger.Warn("NewSessionIdReceived: ScanTask");
                    }
                 
                        //Force the update of Task
                        CheckConfigAdapter.Instance.CheckConfig(null);
                }
        }

        /// <summary>
        /// Runs every table in a fixed order: asset, interface, scan, then the second disco table.
        /// Each table is locked while its due tasks are dispatched and its invalid ones are
        /// removed. The agent status is checked between tables and between removals, so a Stop
        /// returns without finishing the remaining tables.
        /// </summary>
        public void ProcessTasks()
        {

            if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Begin"); }

            // This check comes before any lock is taken, so a stopping agent does not wait for a
            // table that an update is holding.
            if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Agent Stopping..."); }
                return;
            }

            // Process asset disco tasks
            lock (this.mAssetTaskTable)
            {
                if (this.mAssetTaskTable.Count > 0)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("There are {0} tasks in Asset Disco task table.", this.mAssetTaskTable.Count);
                    }

                    // DoWork only reports invalid keys, and they are removed here afterwards. The
                    // Values collection that DoWork read is therefore not changed while it is in
                    // use.
                    ArrayList invalidTaskList = this.DoWork(this.mAssetTaskTable.Values);
                    foreach (string invalidTaskID in invalidTaskList)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("DoWork: AgentStatus.Stop detected.");
                            }
                            // Returning inside the lock statement still releases the lock. Keys
                            // not yet removed stay in the table until a later pass.
                            return;
                        }

                        // Delete invalid tasks
                        if (logger.IsDebugEnabled) { logger.Debug("Deleting invalid task from lists: " + invalidTaskID); }
                        try
                        {
                            // The request is read before Remove so that TaskCleanUp still receives
                            // it. A cleanup failure is logged, but the entry stays removed.
                            DTORequest taskParameter = (DTORequest)this.mAssetTaskTable[invalidTaskID];
                            this.mAssetTaskTable.Remove(invalidTaskID);
                            this.TaskCleanUp(taskParameter);
                        }
                        catch (Exception ex1)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(ex1);
                            }

                            if (logger.IsErrorEnabled) { logger.Error("Failed to delete invalid task: " + invalidTaskID); }
                        }
                    }
                    invalidTaskList = null;
                }
            }

            if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Agent Stopping..."); }
                return;
            }

            // Process interface tasks
            lock (this.mInterfaceTaskTable)
            {
                if (this.mInterfaceTaskTable.Count > 0)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("There are {0} tasks in Interface Disco task table.", this.mInterfaceTaskTable.Count);
                    }
                    ArrayList invalidTaskList = this.DoWork(this.mInterfaceTaskTable.Values);
                    foreach (string invalidTaskID in invalidTaskList)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("DoWork: AgentStatus.Stop detected.");
                            }
                            return;
                        }

                        // Delete invalid tasks
                        if (logger.IsDebugEnabled) { logger.Debug("Deleting invalid task from lists: " + invalidTaskID); }
                        try
                        {
                            DTORequest taskParameter = (DTORequest)this.mInterfaceTaskTable[invalidTaskID];
                            this.mInterfaceTaskTable.Remove(invalidTaskID);
                            TaskCleanUp(taskParameter);
                        }
                        catch (Exception ex1)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(ex1);
                            }

                            if (logger.IsErrorEnabled) { logger.Error("Failed to delete invalid task: " + invalidTaskID); }
                        }
                    }
                    invalidTaskList = null;
                }
            }
            if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Agent Stopping..."); }
                return;
            }

            // Process scan tasks
            lock (this.mTaskTable)
            {
                // The scan-table size is published on every pass, including when the table is
                // empty.
                PerfMon.Instance.SetScanTaskTableCount(this.mTaskTable.Count);
                if (this.mTaskTable.Count > 0)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("There are {0} tasks in Scan task table.", this.mTaskTable.Count);
                    }
                    ArrayList invalidTaskList = this.DoWork(this.mTaskTable.Values);
                    foreach (string invalidTaskID in invalidTaskList)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
                        {
                            if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Agent Stopping..."); }
                            return;
                        }

                        // Delete invalid tasks
                        try
                        {
                            // A key with no entry gives null here. The Remove of a missing key
                            // does nothing, TaskCleanUp then throws, and the catch logs the
                            // failure.
                            DTORequest taskParameter = (DTORequest)this.mTaskTable[invalidTaskID];
                            this.mTaskTable.Remove(invalidTaskID);
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Deleting invalid task {0} from lists.", invalidTaskID);
                            }
                            this.TaskCleanUp(taskParameter);
                        }
                        catch (Exception ex1)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(ex1);
                            }

                            if (logger.IsErrorEnabled) { logger.Error("Failed to delete the invalid task: " + invalidTaskID); }
                        }
                    }

                    invalidTaskList = null;
                }
            }

            if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Agent Stopping..."); }
                return;
            }

            // Process veritas disco tasks
            lock (this.mVeritasDiscoTaskTable)
            {
                if (this.mVeritasDiscoTaskTable.Count > 0)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("There are {0} tasks in Veritas Disco task table.", this.mVeritasDiscoTaskTable.Count);
                    }
                    ArrayList invalidTaskList = this.DoWork(this.mVeritasDiscoTaskTable.Values);
                    foreach (string invalidTaskID in invalidTaskList)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
                        {
                            if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.processTasks() : Agent Stopping..."); }
                            return;
                        }

                        // Delete invalid tasks
                        if (logger.IsDebugEnabled) { logger.Debug("Deleting invalid task from lists: " + invalidTaskID); }
                        try
                        {
                            DTORequest taskParameter = (DTORequest)this.mVeritasDiscoTaskTable[invalidTaskID];
                            this.mVeritasDiscoTaskTable.Remove(invalidTaskID);
                            TaskCleanUp(taskParameter);
                        }
                        catch (Exception ex1)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(ex1);
                            }

                            if (logger.IsErrorEnabled) { logger.Error("Failed to delete invalid task: " + invalidTaskID); }
                        }
                    }
                    invalidTaskList = null;
                }
            }
        }

        // API to update tasks when agent is notified by DynamicConfig
        private void ExecuteUpdateTasks(CheckConfigAdapter.ConfigType[] configTypes)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("TaskHandler.ExecuteUpdateTasks() : Begin");
            }
                                   
            // A null type array leaves this list empty, so only the legacy flags decide whether
            // the scan tasks are refreshed.
            List<CheckConfigAdapter.ConfigType> confieTypesList = new List<CheckConfigAdapter.ConfigType>();

            if (configTypes != null)
            {
                confieTypesList.AddRange(configTypes);
            }

            ServerProxy proxy = ServerProxy.Instance;

            // The legacy query is skipped on the very first call. Every list is loaded in full
            // anyway, because each Started flag is still false.
            if (mStarted)
            {
                // To reduce config changed events, still call the orginal api for now.
                bool appliance, scanmodule, scantask, reload, job, actionmodule, actiontask, discoverymodule,
                    discoveryjob, remoteExecutionTask;

                // The ref outputs start false, so any flag that isConfigRequired does not set
                // stays false.
                appliance = (false);
                scanmodule = (false);
                scantask = (false);
                reload = (false);
                job = (false);
                actionmodule = (false);
                actiontask = (false);
                discoverymodule = false;
                discoveryjob = false;
                remoteExecutionTask = false;
                // This flag is never set to true here, so on later calls mStatePriorityUpdate only
                // stays true if an earlier fetch failed.
                bool statePriorityUpdate = false;

                // If the legacy query fails, the whole update is abandoned, and the pending flags
                // set by earlier calls are left for the next call.
                bool configRequired = proxy.isConfigRequired(ref appliance, ref scanmodule, ref scantask, ref reload, ref job, ref actionmodule, ref actiontask, ref discoverymodule, ref discoveryjob, ref remoteExecutionTask);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("IsConfigRequired Output:");
                    logger.Debug(string.Format(" appliance: {0}", appliance));
                    logger.Debug(string.Format(" scanmodule: {0}", scanmodule));
                    logger.Debug(string.Format(" scantask: {0}", scantask));
                    logger.Debug(string.Format(" reload: {0}", reload));
                    logger.Debug(string.Format(" job {0}", job));
                    logger.Debug(string.Format(" actionmodule: {0}", actionmodule));
                    logger.Debug(string.Format(" actiontask: {0}", actiontask));
                    logger.Debug(string.Format(" discoverymodule: {0}", discoverymodule));
                    logger.Debug(string.Format(" discoveryjob: {0}", discoveryjob));
                    logger.Debug(string.Format(" remoteexecutiontask: {0}", remoteExecutionTask));
                }

                if (configRequired)
                {
                    // These flags are only raised here and never lowered. Each one is lowered
                    // further down, when its matching refresh succeeds.
                    if (scanmodule)
                    {
                        mScanmoduleUpdate = scanmodule;
                    }

                    if (confieTypesList.Contains(CheckConfigAdapter.ConfigType.ScanTask) || scantask)
                    {
                        // This XOR is diagnostic only. Either source by itself is enough to
                        // refresh the scan tasks, and the log records which source disagreed.
                        if (confieTypesList.Contains(CheckConfigAdapter.ConfigType.ScanTask) ^ scantask)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error("One of CheckConfig and the legacy IsConfigRequired is set for ScanTask, but not both!");
                                if (confieTypesList.Contains(CheckConfigAdapter.ConfigType.ScanTask) && logger.IsErrorEnabled)
                                {
                                    logger.Error("CheckConfig - ScanTask is set");
                                }

                                if (scantask && logger.IsErrorEnabled)
                                {
                                    logger.Error("IsConfigRequired - ScanTask is set");
                                }
                            }
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Setting mScantaskUpdate to true so that we'll update the scan tasks.");
                        }

                        // Either source alone raises the flag. For example, a batch containing
                        // ScanTask while scantask is false still refreshes the scan tasks after
                        // the mismatch is logged.
                        mScantaskUpdate = true;
                    }
                    if (actiontask)
                    {
                        mActiontaskUpdate = actiontask;
                    }
                    if (discoveryjob)
                    {
                        mDiscoveryjobUpdate = discoveryjob;
                    }
                    if (statePriorityUpdate)
                    {
                        mStatePriorityUpdate = statePriorityUpdate;
                    }

                    {
                        var sb = string.Format("Parameters from SystemIsConfigRequired() API:\r\n appliance = {0}, scanmodule = {1}, scantask = {2}, reload = {3}, job = {4}, actionmodule = {5}, actiontask = {6}, discoverymodule = {7}, discoveryjob = {8}, remoteexecutiontask = {9}, StatePriorityUpdate = {10}.",
                            appliance, scanmodule, scantask, reload, job, actionmodule, actiontask, discoverymodule, discoveryjob, remoteExecutionTask, statePriorityUpdate);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug(sb);
                        }
                    }
                }
                else
                {
                    if (logger.IsErrorEnabled) { logger.Error("SystemIsConfigRequired() API failed, ignore updating all task information."); }
                    return;
                }
            }

            // Update Appliance Config
            if (!mStarted || mApplianceUpdate || applianceConfigurationUpdateRetry)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Legacy ApplianceConfig code activity being called.");
                }
            }

            // Send appliance restarted message when agent starts
            if (!mStarted)
            {
                // The message is sent only while mStarted is false. A call that returns early
                // below leaves mStarted false, so the message is sent again on the next call. A
                // send failure is logged inside and not retried here.
                SendApplianceRestartedMsg();
            }

            // Update status priority information
            if (!mStarted || mStatePriorityUpdate)
            {
                // The flag is cleared only when the server returned a state priority array. A null
                // array or an exception keeps the flag for the next call.
                if (UpdateStatepriority())
                {
                    mStatePriorityUpdate = false;
                }
            }

            // Modules and tasks are only refreshed in Normal or Conflict status. The restart
            // message and state priority above run regardless of status.
            if (StatusMachine.Instance.Status != AgentStatus.Normal && StatusMachine.Instance.Status != AgentStatus.Conflict)
            {
                if (logger.IsInfoEnabled) { logger.InfoFormat("The current Agent status is {0}. Skip updating tasks.", StatusMachine.Instance.Status); }
                return;
            }

            // Get Module List
            T_MMS_Module[] moduleArray = null;

            // if user set appliance proxy/heartbeat proxy after initializing ops agent
            // need to get module data from central directly
            // for retreive standby central URL(if implemented)
            if (!mStarted || !ServiceToDllMap.Instance.IsUpdated || mScanmoduleUpdate)
            {
                moduleArray = proxy.ListModules();

                LogModuleList(moduleArray);

                // Generate the serivce to dll mapping
                ServiceToDllMap.Instance.UpdateModuleMap(moduleArray);
            }

            // Module DLLs are synchronized only once per handler lifetime, on the first call after
            // the map is built.
            if (!mModuleDllsUpdate && ServiceToDllMap.Instance.IsUpdated)
            {
                // Update module dlls
                UpdateModuleDlls();
                mModuleDllsUpdate = true;
            }

            // Update module upgrade task
            if (mScanmoduleUpdate)
            {
                // When the server reported a module change but the list was not fetched above, it
                // is fetched again so the upgrade task sees the current versions.
                // mScanmoduleUpdate stays set until the upgrade task succeeds.
                if (moduleArray == null)
                {
                    moduleArray = proxy.ListModules();
                }

                if (this.UpdateModuleUpgradeTask(moduleArray))
                {
                    mScanmoduleUpdate = false;
                }
            }

            // Cleared so the module array is not held between calls; each call fetches its own.
            moduleArray = null;

            // Update scan task list
            if (!mScanTaskStarted || mScantaskUpdate)
            {
                // The first call passes false and loads every scan task; after a success, only
                // changed tasks are requested. On failure both flags stay as they are, so the next
                // call retries with the same changedOnly value.
                if (this.UpdateTaskList(mScanTaskStarted))
                {
                    mScanTaskStarted = true;
                    mScantaskUpdate = false;
                }
            }

            // Unmanaged agents keep only scan tasks. The discovery tables are not refreshed, and
            // mStarted is still marked so the first-start steps are not repeated.
            if (!ApplianceConfig.Instance.IsManaged)
            {
                mStarted = true;
                if (logger.IsInfoEnabled) { logger.InfoFormat("The agent/probe is not managed. Skip updating Assetdisco & InterfaceDisco & VeritasDisco & UpdateActionTask Lists"); }
                return;
            }

            // Update Asset Disco task list
            if (this.UpdateAssetDiscoTaskList(mAssetTaskStarted))
            {
                mAssetTaskStarted = true;
            }

            // Update Interface task list
            if (this.UpdateInterfaceTaskList(mInterfaceTaskStarted))
            {
                mInterfaceTaskStarted = true;
            }

            // Update Veritas Disco task list
            if (!mVeritasDiscoTaskStarted || mDiscoveryjobUpdate)
            {
                // mVeritasDiscoTaskTable is refreshed only on the first call or when the server
                // flagged a discovery job change. mDiscoveryjobUpdate stays set until the refresh
                // succeeds.
                if (this.UpdateVeritasDiscoTask(mVeritasDiscoTaskStarted))
                {
                    mVeritasDiscoTaskStarted = true;
                    mDiscoveryjobUpdate = false;
                }
            }

            // Update action task list
            if (!mActionTaskStarted || mActiontaskUpdate)
            {
                // Actions follow the same pattern with mActiontaskUpdate. A failed refresh leaves
                // mActionTaskStarted false, so the next call again passes false.
                if (this.UpdateActionTask(mActionTaskStarted))
                {
                    mActionTaskStarted = true;
                    mActiontaskUpdate = false;
                }
            }

            // This is reached only by managed agents in Normal or Conflict status whose legacy
            // query succeeded. It ends the first-start phase even when some list refresh failed,
            // because each failure is tracked by its own flag.
            mStarted = true;
            if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.ExecuteUpdateTasks() : End"); }
        }

        /// <summary>
        /// The error flag of Obsolete makes any call to this method a compile error.
        /// </summary>
        [Obsolete("Use CheckConfig stuff now", true)]
        public void UpdateTasks(Notification notification)
        {
            if (logger.IsInfoEnabled) { logger.Info("updateTasks() begin"); }

            this.updateTasksThread.Enqueue(null, notification);

            if (logger.IsInfoEnabled) { logger.Info("updateTasks() end"); }
        }

        /*------------------------------------------------------------------------------------------------------
         * 
         *  DoWork Thread Specific Methods (Starts here)
         * 
         * -----------------------------------------------------------------------------------------------------*/
         /// <summary>
         /// Schedule and start up work threads to process the tasks.
         /// </summary>
         /// <param name="values"></param>
         /// <returns></returns>
        private ArrayList DoWork(ICollection values)
        {
            // Runs the due tasks of one table in sorted DTORequest order. It returns the string
            // keys (TaskID plus suffix) of tasks to be removed from that table. The caller holds
            // the table's lock for the whole call.
            if (logger.IsDebugEnabled) { logger.DebugFormat("TaskHandler.doWork() : Begin (task count={0})", values.Count); }

            // The values are copied into an array before sorting, so the live Hashtable collection
            // is never enumerated while a worker might start or tasks are being judged.
            DTORequest[] taskParameterArray = new DTORequest[values.Count];
            ArrayList taskList = new ArrayList(values);
            values.CopyTo(taskParameterArray, 0);
            List<DTORequest> taskParameterList = new List<DTORequest>(taskParameterArray);
            // Sort uses DTORequest's own comparison. That comparison sets the dispatch order, and
            // so decides which tasks wait when the pool runs out.
            taskParameterList.Sort();

            ArrayList invalidTaskList = new ArrayList();
            foreach (DTORequest taskParameter in taskParameterList)
            {
                try
                {
                    // A stop breaks the loop, so the returned list holds only the invalid tasks
                    // found before the stop.
                    if (StatusMachine.Instance.Status == AgentStatus.Stop || StatusMachine.Instance.Status == AgentStatus.Stopping)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("DoWork: AgentStatus.Stop detected.");
                        }
                        break;
                    }
                    Int32 taskID = taskParameter.TaskID;

                    // The key is built as TaskID followed by the suffix, the same form the Update*
                    // methods use for keys such as "0_Simple". This is why the returned invalid
                    // IDs can be used directly to remove entries.
                    string tskID = taskID.ToString() + taskParameter.getSufStr();
                    if (logger.IsDebugEnabled) { logger.DebugFormat("Processing Task {0}.", tskID); }

                    // Check whether the task becomes invalid due to profile setting, property setting or troubleshooting info.
                    if (taskParameter.isFlaggedForDeletion() || DataSender.getInstance().isInvalidTask(taskID))
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("Added invalid task {0} into invalidTaskList.", tskID); }

                        invalidTaskList.Add(tskID);

                        // The DataSender entry is consumed as soon as the key is reported, so that
                        // source does not report the same ID again on later passes.
                        if (DataSender.getInstance().isInvalidTask(taskID))
                        {
                            DataSender.getInstance().removeInvalidTask(taskID);
                        }
                        continue;
                    }
                    else
                    {
                        // Service 219 is excluded from the normal scanNow schedule and only runs
                        // through AdditionalScanNow. Every other service can run on either the
                        // normal schedule or an extra trigger.
                        if ((taskParameter.ServiceID != 219 && taskParameter.scanNow()) || AdditionalScanNow(taskParameter))
                        {
                            if (taskParameter.ServiceID == 219)
                            {
                                // Before a 219 run is handed to a worker, the patch sync flags are
                                // cleared, so the same trigger does not start it again on the next
                                // pass.
                                DiscoveryConfig.Instance.TurnoffPatchSynFlags();
                                logger.Info("Reset PatchMonitoring service scanning flag");
                            }

                            if (logger.IsDebugEnabled) { logger.Debug("Requesting a thread to scan task: " + tskID); }

                            // All the service need to process independently
                            NWorkerThread wthread = mThreadPool.getWorkerThread();
                            bool processed = false;

                            if (wthread != null)
                            {
                                if (logger.IsDebugEnabled) { logger.Debug("Retrieved a work thread to process task: " + tskID); }
                                processed = wthread.ProcessRequest(taskParameter);
                            }

                            // When no worker is available or the worker declines the task, the
                            // loop stops instead of skipping ahead. Later tasks in sort order
                            // therefore wait for the next scheduler pass, which is never shorter
                            // than that of earlier tasks.
                            if (!processed)// No avialable thread or all thread is running
                            {
                                // WorkScheduler is divided by 1000 for the message, so a value of
                                // 60000 is logged as 60 seconds.
                                if (logger.IsWarnEnabled) { logger.WarnFormat("All threads are busy, failed to scan task {0}, will retry in {1} seconds.", tskID, ApplianceConfig.Instance.WorkScheduler / 1000); }

                                break;
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled) { logger.DebugFormat("It is not time to run task {0}, waiting for the next run.", tskID); }
                        }
                    }
                }
                catch (Exception ex3)
                {
                    // On any exception the task's scan status is reset, so it is not left marked
                    // as running and can be picked up again.
                    taskParameter.setScanStatus(false);

                    if (logger.IsErrorEnabled) { logger.Error(ex3, ex3); }
                }
            }
            return invalidTaskList;
        }

        /// <summary>
        /// Returns false while a non-Simple asset discovery task of service 8000 is scanning. It
        /// reads mAssetTaskTable without taking its lock, and any exception leaves the answer true.
        /// </summary>
        private bool IsPatchMonitoringServiceAllowedNow()
        {
            bool isAllowed = true;

            try
            {
                // The values are copied into an array before they are checked, so the answer comes
                // from one snapshot of the table.
                if (mAssetTaskTable.Count > 0)
                {
                    DTORequest[] taskParameterArray = new DTORequest[mAssetTaskTable.Values.Count];
                    mAssetTaskTable.Values.CopyTo(taskParameterArray, 0);
                    List<DTORequest> taskParameterList = new List<DTORequest>(taskParameterArray);
                    taskParameterList.Sort();

                    foreach (DTORequest taskParameter in taskParameterList)
                    {
                        // The suffix test leaves out every task whose suffix contains "Simple", so
                        // only the other asset tasks of service 8000 can make the answer false.
                        if (taskParameter.ServiceID == 8000 && !taskParameter.getSufStr().Contains("Simple") && taskParameter.ScanInProgress())
                        {
                            isAllowed = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex0)
            {
                logger.ErrorFormat("IsPatchMonitoringServiceAllowedNow(): Exception: {0}", ex0);
            }

            return isAllowed;
        }

        /// <summary>
        /// Decides whether a task must run outside its schedule because some other component raised
        /// a change flag. It never triggers while a scan of that task is in progress. For 401/405
        /// and 901, the flag that fired is cleared here, so one flag leads to one extra run.
        /// </summary>
        private bool AdditionalScanNow(DTORequest r)
        {
            bool scanNow = false;

            //if already scanning, then don't make new scene
            if (!r.ScanInProgress())
            {
                //reporting tasks
                if (r.ServiceID == 401 || r.ServiceID == 405)
                {
                    // NewReportAvailable is shared by services 401 and 405. Whichever of them
                    // DoWork visits first in sort order consumes it, and the other gets no extra
                    // run from the same flag. If the installation check below fails, the flag
                    // stays set for a later pass.
                    if (EndpointSecurityMaintenance.Instance.NewReportAvailable)
                    {
                        //schedule currently executing is based solely on AV1ExchangeReportCommand which does not care if exchange is ok or not, only cares is av1 is installed enough to provide reports, so this code resembles that behaviour
                        if (AV1Config.Instance.EndpointSecurityInstallationStatus == EndpointSecurityInstallationStatus.CentralSentCommand || (AV1Config.Instance.EndpointSecurityInstallationStatus == EndpointSecurityInstallationStatus.ExternalMonitoring && AV1Config.Instance.InstallationState == InstallationStates.PURE_ENGINE_INSTALLED))
                        {
                            if (logger.IsDebugEnabled) { logger.Debug("Change detected for ServiceID 401 (Endpoint Security Events Service)"); }
                            EndpointSecurity.EndpointSecurityMaintenance.Instance.NewReportAvailable = false;
                            scanNow = true;
                        }
                    }
                }
                else if (r.ServiceID == 402 || r.ServiceID == 404)
                {
                    // First scan, or installation info newer than the last scan converted to local
                    // time, forces a run of 402/404.
                    if (r.isFirstScan() || EndpointSecurityMaintenance.Instance.IsNewInstallationInfoAvaialable(r.LastUTCScanTime.ToLocalTime()))
                    {
                        if (logger.IsWarnEnabled) { logger.WarnFormat("Change detected for ServiceID {0}, IsFirstScan = {1}", r.ServiceID, r.isFirstScan()); }
                        scanNow = true;
                    }
                }
                else if(r.ServiceID == 406)
                {
                    // Service 406 uses the same first-scan or newer-installation rule as 402/404,
                    // but checks the backup configuration's installation info.
                    if(r.isFirstScan() || IntegratedBackupConfig.Instance.IsNewInstallationInfoAvailable(r.LastUTCScanTime.ToLocalTime()))
                    {
                        if (logger.IsWarnEnabled) { logger.WarnFormat("Change detected for ServiceID {0}, IsFirstScan = {1}", r.ServiceID, r.isFirstScan()); }
                        scanNow = true;
                    }
                }
                else if (r.ServiceID == 219) //patch management module
                {
                    // LastState == 1 keeps forcing 219 on every pass until the state changes. The
                    // PatchServiceScanNow flag is cleared whenever this branch fires.
                    if (PatchManager.PatchManager.Instance.PatchServiceScanNow || r.LastState == 1)
                    {
                        PatchManager.PatchManager.Instance.PatchServiceScanNow = false;
                        // Returns at once instead of falling through, which gives the same result
                        // as setting scanNow.
                        return true;
                    }
                }
                else if (r.ServiceID == 901)
                {
                    // Unlike 402/404/406, service 901 has no first-scan trigger; only the event
                    // flag forces it. The flag is cleared here even if DoWork then finds no worker
                    // for the task.
                    if (AVDefenderTasksManager.Instance.NewEventItemAvailable)
                    {
                        AVDefenderTasksManager.Instance.NewEventItemAvailable = false;

                        scanNow = true;
                    }
                }
            }


            return scanNow;
        }

        /// <summary>
        /// Update appliance configuration if required.
        /// </summary>
        [Obsolete("This should not be called anymore since we're supposed to get this info from GetConfig.", true)]
        private bool UpdateApplianceConfiguration()
        {
            // Both outputs are filled through ref. The values are applied, and true returned, only
            // when both are non-null.
            bool retValue = false;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateApplianceConfiguration() : Begin"); }

                // Update appliance config if required
                T_Appliance applianceConfig = null;
                T_ConfigValue[] configValues = null;
                ServerProxy proxy = ServerProxy.Instance;
                proxy.getApplianceConfig(ref applianceConfig, ref configValues);

                if (applianceConfig != null)
                {
                    if (configValues != null)
                    {
                        if (logger.IsInfoEnabled) { logger.Info("Updating appliance config file..."); }
                        AgentConfigManager.UpdateApplianceConfig(configValues);
                        configValues = null;
                        retValue = true;
                    }
                    applianceConfig = null;
                }

                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateApplianceConfiguration() : End"); }
            }
            catch (Exception ex2)
            {
                if (logger.IsErrorEnabled) { logger.Error("Failed to update appliance configuration.", ex2); }
            }
            return retValue;
        }

        /// <summary>
        /// Get a copy of scan task parameters
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        private DTORequest GetDTORequest(int taskID)
        {
            lock (mTaskTable)
            {
                // Looks up by the bare TaskID string, so entries stored under a suffixed key are
                // not found. The returned object is the table's own instance, not a copy.
                if (mTaskTable.ContainsKey(taskID.ToString()))
                {
                    return (DTORequest)mTaskTable[taskID.ToString()];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Update scan task list
        /// </summary>
        private bool UpdateTaskList(bool changedOnly)
        {
            bool result = true;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.UpdateTaskList() : Begin"); }

                ServerProxy proxy = ServerProxy.Instance;
                // false asks for every scan task, and true asks only for new or changed ones.
                // Tasks missing from the answer are not removed here; removal goes through
                // DoWork's invalid list.
                T_TaskConfig2[] scanTaskArray = proxy.getTaskList(changedOnly);

                // A null array leaves the table untouched and returns true. ExecuteUpdateTasks
                // treats that as success and clears mScantaskUpdate.
                if (scanTaskArray != null)
                {
                    lock (mTaskTable)
                    {
                        foreach (T_TaskConfig2 scanTask in scanTaskArray)
                        {
                            // The lock on mTaskTable is held during these sleeps, so ProcessTasks
                            // and GetDTORequest wait roughly 10 ms per task.
                            System.Threading.Thread.Sleep(10);

                            string tskid = scanTask.TaskID.ToString();
                            try
                            {
                                if (logger.IsDebugEnabled) { logger.Debug("Updating task " + tskid); }

                                DTORequest dtoTask = DTORequestBuilder.BuildRequest(scanTask);

                                // The task IDs of services 401 and 405 are recorded, so the
                                // security component can find their event tasks.
                                if (dtoTask.ServiceID == 401)
                                {
                                    AV1Config.Instance.AVEventsServiceTaskID = dtoTask.TaskID;
                                }
                                if (dtoTask.ServiceID == 405)
                                {
                                    AV1Config.Instance.ExchangeEventsServiceTaskID = dtoTask.TaskID;
                                }
                                
                                // An existing entry is removed and cleaned up before the new one
                                // is added, so a changed task starts over with its new parameters.
                                // If cleanup throws, the old entry is already gone, the new one is
                                // not added, and result becomes false.
                                if (mTaskTable[tskid] != null)
                                {
                                    DTORequest dtoTaskRemove = (DTORequest)mTaskTable[tskid];
                                    mTaskTable.Remove(tskid);
                                    TaskCleanUp(dtoTaskRemove);
                                    if (logger.IsDebugEnabled) { logger.DebugFormat("Remove Task {0} from queue as its parameters are changed.", tskid); }
                                }

                                // When two tasks in one answer share an ID, the later one stays in
                                // the table, after the earlier one was cleaned up.
                                mTaskTable.Add(tskid, dtoTask);
                                if (logger.IsDebugEnabled) { logger.Debug("Added task to queue with ID: " + tskid); }
                            }
                            catch (Exception ex1)
                            {
                                result = false;
                                if (logger.IsErrorEnabled) { logger.Error("Failed to queue task: " + tskid); }
                                if (logger.IsErrorEnabled) { logger.Error(ex1); }
                             
                            }
                        }
                        // This dump also runs under the table lock with a 10 ms sleep per task, so
                        // debug logging lengthens the time that ProcessTasks is blocked.
                        if (logger.IsDebugEnabled)
                        {
                            try
                            {
                                string sb6 = "Retrieved scan tasks from central server:";
                                logger.Debug(sb6);
                                foreach (T_TaskConfig2 taskItem in scanTaskArray)
                                {
                                    System.Threading.Thread.Sleep(10);

                                    sb6 = string.Format("Task ID: {0}, ServiceID: {1}, TargetURI: {2}, Parameters: ",
                                                        taskItem.TaskID, taskItem.ServiceID, taskItem.TargetURI);
                                    // A task with a null Parameter array throws here, and the
                                    // catch below only ends the dump.
                                    foreach (T_ConfigValue parameter in taskItem.Parameter)
                                    {
                                        sb6 += string.Format("({0}/{1}) ", parameter.pKey, parameter.pValue);
                                    }

                                    logger.Debug(sb6);
                                }

                                sb6 = "All DTORequest objects in TaskTable:";
                                logger.Debug(sb6);
                                foreach (DTORequest taskItem in mTaskTable.Values)
                                {
                                    System.Threading.Thread.Sleep(10);

                                    sb6 = string.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",
                                   taskItem.TaskID + taskItem.getSufStr(), taskItem.ServiceID,
                                   taskItem.GetType(), taskItem.DLLName, taskItem.ImplementationClassName);
                                    IDictionaryEnumerator enumerator3 = taskItem.getTaskParameter().GetEnumerator();
                                    while (enumerator3.MoveNext())
                                    {
                                        sb6 += string.Format("({0}/{1}) ", enumerator3.Key, enumerator3.Value);
                                    }

                                    logger.Debug(sb6);
                                }
                                sb6 = null;
                            }
                            catch (Exception e) { if (logger.IsErrorEnabled) { logger.Error(e, e); } }
                        }
                    }

                    scanTaskArray = null;
                }



                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.UpdateTaskList() : End"); }
            }
            catch (Exception ex2)
            {
                result = false;
                if (logger.IsErrorEnabled) { logger.Error("Failed to update task list.", ex2); }
            }
            return result;
        }

        /// <summary>
        /// Update Asset Disco task list
        /// </summary>
        private bool UpdateAssetDiscoTaskList(bool changedOnly)
        {
            bool result = true;

            try
            {
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Simple)
                {
                    lock (mAssetTaskTable)
                    {
                        // The built-in Simple task is added once and then kept. If the builder
                        // returns null, it is tried again on the next call.
                        if (!mAssetTaskTable.ContainsKey("0_Simple"))
                        {
                            DTORequest dtoTask = DTORequestBuilder.BuildAssetDiscoRequestSimple("0", ApplianceConfig.Instance.ApplianceID);

                            if (dtoTask != null)
                            {
                                mAssetTaskTable.Add("0_Simple", dtoTask);
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Added asset task to queue with ID: {0} - 0_Simple", DTORequestBuilder.ASSET_DISCO_JOBNAME_SIMPLE);
                                }
                            }
                        }
                    }
                }

                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateAssetDiscoTaskList() : Begin"); }

                int discoApplianceId = 0;
                // Only a Simple deploy sends its own ApplianceID; every other deploy type asks
                // with 0.
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Simple) { discoApplianceId = ApplianceConfig.Instance.ApplianceID; }

                // Without an asset discovery appliance ID, no jobs are fetched, and the method
                // returns true with only the Simple task, if there is one.
                if (DiscoveryConfig.Instance.AssetDiscoApplianceID > 0)
                {
                    ServerProxy proxy = ServerProxy.Instance;
                    T_MMS_AssetJobTask[] assetJobTaskArray = proxy.getAssetDiscoJobTaskList(changedOnly, discoApplianceId);

                    if (assetJobTaskArray != null)
                    {
                        lock (mAssetTaskTable)
                        {
                            #region

                            foreach (T_MMS_AssetJobTask job in assetJobTaskArray)
                            {
                                string tskid = job.AssetJobID.ToString();
                                try
                                {
                                    DTORequest newTask = DTORequestBuilder.BuildAssetDiscoRequest(job, tskid, discoApplianceId);

                                    // Replaced in the same way as scan tasks: the old request is
                                    // cleaned up first, and a cleanup exception fails only this
                                    // job.
                                    if (mAssetTaskTable[tskid] != null)
                                    {
                                        DTORequest dtoTaskRemove = (DTORequest)mAssetTaskTable[tskid];
                                        mAssetTaskTable.Remove(tskid);
                                        TaskCleanUp(dtoTaskRemove);
                                    }

                                    mAssetTaskTable.Add(tskid, newTask);
                                    if (logger.IsDebugEnabled) { logger.Debug("Added asset task to queue with ID: " + tskid); }

                                    #region

                                    if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Simple)
                                    {
                                        // The one-time task is added only on full loads. Adding it
                                        // again with the same key would throw and mark the update
                                        // as failed.
                                        if (!changedOnly)
                                        {
                                            DTORequest applianceDiscoOnce =
                                                DTORequestBuilder.BuildAssetDiscoRequestOnce(job, tskid, discoApplianceId);
                                            string strTaskOnceId =
                                                applianceDiscoOnce.TaskID.ToString() + applianceDiscoOnce.getSufStr();
                                            mAssetTaskTable.Add(strTaskOnceId, applianceDiscoOnce);
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Added asset task to queue with ID: " + strTaskOnceId);
                                            }
                                        }

                                        //Scan Interval Control for Installed Applications Scan.
                                        T_KeyValuePair[] props = job.Properties;
                                        bool useCustomScanIntervalSetting = false;
                                        // The scan interval comes either from the local setting or
                                        // from the job's property, depending on the
                                        // custom-interval flag. A property that is not a number
                                        // throws and fails this job.
                                        bool.TryParse(DiscoveryConfig.Instance.UseCustomDiscoverIntervalFromConfig.ToString(), out useCustomScanIntervalSetting);
                                        if (!useCustomScanIntervalSetting)
                                        {
                                            foreach (T_KeyValuePair tmpProp in props)
                                            {
                                                if (tmpProp.Key ==
                                                    dradaria.agent.framework.util.Keys.KEY_APPLICATIONCOMPLIANCESCANINTERVAL)
                                                {
                                                    // The first matching property wins. "30" gives 30
                                                    // minutes, while a value that is not a number
                                                    // throws.
                                                    scanInterval = Int32.Parse(tmpProp.Value);
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // TryParse sets scanInterval to 0 when the setting
                                            // does not parse, and on a change-only update that
                                            // removes a tracked apps-update task.
                                            Int32.TryParse(DiscoveryConfig.Instance.ApplicationComplianceScanIntervalInMin.ToString(), out scanInterval);
                                        }

                                       
                                        // The apps-update task is added once, when the interval is
                                        // positive and no such task is tracked. On change-only
                                        // updates an existing task takes the new interval in
                                        // seconds (minutes × 60, so 30 becomes 1800) and is
                                        // rescheduled one minute from now. When the interval is no
                                        // longer positive, the task is removed.
                                        if (mInitAppsUpdateDiscovery && scanInterval > 0)
                                        {
                                            //for purpose of this block: only possible on start of agent or in case something has gone wrong
                                            DTORequest applianceDiscoAppsUpdate = DTORequestBuilder.BuildAssetDiscoRequestAppsUpdate(tskid, discoApplianceId, scanInterval);
                                            string strTaskOnceId = applianceDiscoAppsUpdate.TaskID.ToString() + applianceDiscoAppsUpdate.getSufStr();
                                            mAssetTaskTable.Add(strTaskOnceId, applianceDiscoAppsUpdate);
                                            mInitAppsUpdateDiscovery = false;

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.DebugFormat("Added asset task to queue with ID: {0}. Scan Interval: {1} min", strTaskOnceId, scanInterval);
                                            }
                                        }
                                        else if(changedOnly)
                                        {
                                            // Example: with the flag false, a change-only update,
                                            // an interval of 45 and no tracked task, the flag ends
                                            // true, and the task is added on the next call rather
                                            // than this one. With interval 0 and a tracked task,
                                            // the task is removed and the flag stays true, so a
                                            // later positive interval adds it again.
                                            mInitAppsUpdateDiscovery = true;
                                            // only remove task if it was previously added for this reason.
                                            object taskKeyRemove = null;
                                            // Only the first key containing
                                            // DISCO_APPS_UPDATE_SUFFIX is considered.
                                            foreach (DictionaryEntry entry in mAssetTaskTable)
                                            {
                                                if (entry.Key.ToString().Contains(Keys.DISCO_APPS_UPDATE_SUFFIX))
                                                {
                                                    taskKeyRemove = entry.Key;
                                                    if (scanInterval > 0)
                                                    {
                                                        ((DTORequest) (entry.Value)).ActualScanInterval = scanInterval * 60;
                                                        ((DTORequest) (entry.Value)).setScanInterval(scanInterval * 60);
                                                        ((DTORequest) (entry.Value)).UpdateNextStartTime_Specific(DateTime.UtcNow.AddMinutes(1));
                                                        mInitAppsUpdateDiscovery = false;

                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.DebugFormat("Scan Interval for Application Update has been changed to: {0} min", scanInterval);
                                                        }
                                                    }
                                                    break;
                                                }
                                            }
                                            if (mInitAppsUpdateDiscovery && taskKeyRemove != null)
                                            {
                                                mAssetTaskTable.Remove(taskKeyRemove);
                                                if (logger.IsDebugEnabled)
                                                {
                                                   logger.DebugFormat("Application Update (Task {0}) has been removed.", taskKeyRemove.ToString());
                                                }
                                            }
                                        }
                                    }

                                    #endregion
                                }
                                catch (Exception ex2)
                                {
                                    result = false;
                                    if (logger.IsErrorEnabled) { logger.Error("Failed to queue disco task: " + tskid); }
                                    if (logger.IsErrorEnabled) { logger.Error(ex2); }
                                }
                            }

                            // The dump walks the nested arrays of every job. A null Properties,
                            // MIBOIDs or Ports array ends the dump through the catch, and the
                            // table is not affected.
                            if (logger.IsDebugEnabled)
                            {
                                try
                                {
                                    string sb6 = "Retrieved asset disco tasks from central server:" + Environment.NewLine;
                                    foreach (T_MMS_AssetJobTask t_MMS_AssetDiscoTask in assetJobTaskArray)
                                    {
                                        sb6 += string.Format(
                                            "Job ID: {0}, JobName: {1}, IPRange: {2}, Netmask: {3}, ScanTime: {4}, Recurring: {5}, Properties: ",
                                            t_MMS_AssetDiscoTask.AssetJobID, t_MMS_AssetDiscoTask.JobName,
                                            t_MMS_AssetDiscoTask.IPRange, t_MMS_AssetDiscoTask.Netmask,
                                            t_MMS_AssetDiscoTask.ScanTime, t_MMS_AssetDiscoTask.Recurring);

                                        #region

                                        foreach (
                                            T_KeyValuePair keyValuePair in t_MMS_AssetDiscoTask.Properties)
                                        {
                                            sb6 += String.Format("({0}/{1}) ", keyValuePair.Key, keyValuePair.Value);
                                        }
                                        sb6 += ", MIBOIDs: ";
                                        foreach (T_MIBOID t_MIBOID in t_MMS_AssetDiscoTask.MIBOIDs)
                                        {
                                            sb6 += string.Format("({0}/{1}) ", t_MIBOID.MIBOID, t_MIBOID.Value);
                                        }
                                        sb6 += ", Ports: ";
                                        foreach (T_DiscoverService discoverService in t_MMS_AssetDiscoTask.Ports)
                                        {
                                            sb6 += string.Format("({0}/{1}) ", discoverService.ServiceName,
                                                                 discoverService.Port);
                                        }

                                        #endregion

                                        sb6 += Environment.NewLine;
                                    }

                                    logger.Debug(sb6);

                                    sb6 = "All DTORequest objects in AssetTaskTable:" + Environment.NewLine;

                                    foreach (DTORequest taskItem in mAssetTaskTable.Values)
                                    {
                                        sb6 += string.Format(
                                            "Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",

                                            (taskItem.TaskID + taskItem.getSufStr()), taskItem.ServiceID, taskItem.GetType(),
                                            taskItem.DLLName, taskItem.ImplementationClassName);
                                        
                                        IDictionaryEnumerator enumerator3 = taskItem.getTaskParameter().GetEnumerator();
                                        while (enumerator3.MoveNext()) { sb6 += string.Format("({0}/{1}) ", enumerator3.Key, enumerator3.Value); }

                                        sb6 += Environment.NewLine;
                                    }
                                    logger.Debug(sb6);

                                    sb6 = null;
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.Error(e, e);
                                    }
                                }
                            }

                            #endregion
                        }
                    }
                }


                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateAssetDiscoTaskList() : End"); }
            }
            catch (Exception ex3)
            {
                result = false;
                if (logger.IsErrorEnabled) { logger.Error("Failed to retrieve Asset Disco Task List.", ex3); }
            }
            return result;
        }

        /// <summary>
        /// Update Interface task list
        /// </summary>
        private bool UpdateInterfaceTaskList(bool changedOnly)
        {
            bool result = true;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateInterfaceTaskList() : Begin"); }

                // Interface jobs are fetched only when an interface discovery appliance ID is
                // configured; changedOnly has no effect on this request.
                if (DiscoveryConfig.Instance.InterfaceDiscoApplianceID > 0)
                {
                    ServerProxy proxy = ServerProxy.Instance;
                    // The full interface job list is requested each time. A null answer changes
                    // nothing and still counts as success.
                    T_InterfaceJob[] interfaceJobArray = proxy.getInterfaceTaskList();

                    if (interfaceJobArray != null)
                    {
                        lock (mInterfaceTaskTable)
                        {
                            foreach (T_InterfaceJob job in interfaceJobArray)
                            {
                                string tskid = job.InterfaceJobID.ToString();
                                try
                                {
                                    DTORequest newTask = DTORequestBuilder.BuildInterfaceRequest(job, tskid);
                                    // An existing entry under the same InterfaceJobID is cleaned
                                    // up and replaced. Jobs that are no longer returned stay in
                                    // the table until DoWork reports them invalid.
                                    if (mInterfaceTaskTable[tskid] != null)
                                    {
                                        DTORequest dtoTaskRemove = (DTORequest)mInterfaceTaskTable[tskid];
                                        mInterfaceTaskTable.Remove(tskid);
                                        TaskCleanUp(dtoTaskRemove);
                                    }
                                    mInterfaceTaskTable.Add(tskid, newTask);
                                    if (logger.IsDebugEnabled) { logger.Debug("Added interface task to queue with ID: " + tskid); }
                                }
                                catch (Exception ex1)
                                {
                                    result = false;
                                    if (logger.IsErrorEnabled) { logger.Error("Failed to interface disco task: " + tskid); }
                                    if (logger.IsErrorEnabled) { logger.Error(ex1); }
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                try
                                {
                                    string sb3 = "Retrieved interface tasks from central server:" + Environment.NewLine;
                                    foreach (T_InterfaceJob job in interfaceJobArray)
                                    {
                                        sb3 += string.Format("Job ID: {0}, CustomerID: {1}, ApplianceID: {2}, Community: {3}, DeviceID: {4}, DeviceURI: {5}, JobState: {6}, JobExpiry: {7}, NotifyOnFailure: {8}, NotifyOnSuccess: {9}, SNMPPort: {10}, SNMPVersion: {11}, UserNotificationPreferenceID: {12}", job.InterfaceJobID, job.CustomerID, job.ApplianceID, job.Community, job.DeviceID, job.DeviceURI, job.JobState, job.JobExpiry, job.NotifyOnFailure, job.NotifyOnSuccess, job.SNMPPort, job.SNMPVersion, job.UserNotificationPreferenceID);
                                        sb3 += Environment.NewLine;
                                    }
                                    logger.Debug(sb3);

                                    sb3 = "All DTORequest objects in InterfaceTaskTable:" + Environment.NewLine;
                                    foreach (DTORequest taskItem in mInterfaceTaskTable.Values)
                                    {
                                        sb3 += string.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ", taskItem.TaskID, taskItem.ServiceID, taskItem.GetType(), taskItem.DLLName, taskItem.ImplementationClassName);
                                        IDictionaryEnumerator enumerator2 = taskItem.getTaskParameter().GetEnumerator();
                                        while (enumerator2.MoveNext())
                                        {
                                            sb3 += string.Format("({0}/{1}) ", enumerator2.Key, enumerator2.Value);
                                        }
                                        sb3 += Environment.NewLine;
                                    }
                                    logger.Debug(sb3);
                                }
                                catch (Exception e) { if (logger.IsErrorEnabled) { logger.Error(e, e); } }
                            }
                        }
                    }
                }
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateInterfaceTaskList() : End"); }
            }
            catch (Exception ex2)
            {
                result = false;
                if (logger.IsErrorEnabled) { logger.Error("Failed to retrieve Interface Task List.", ex2); }
            }
            return result;
        }

        /// <summary>
        /// Update action task list
        /// </summary>
        private bool UpdateActionTask(bool changedOnly)
        {
            bool result = true;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateActionTask() : Begin"); }

                ServerProxy proxy = ServerProxy.Instance;
                // changedOnly is not passed on, so every call requests the full remediation list.
                T_Action[] remediationTaskArray = proxy.getRemediationTaskList();

                if (remediationTaskArray != null)
                {
                    lock (mActionTable)
                    {
                        foreach (T_Action remediationTask in remediationTaskArray)
                        {
                            // tskid holds the ActionID and appears only in log text; the table key
                            // is the TaskID of the built request.
                            string tskid = remediationTask.ActionID.ToString();
                            try
                            {
                                DTORequest newTask = DTORequestBuilder.BuildActionTaskRequest(remediationTask);
                                string tskidstr = newTask.TaskID.ToString();
                                if (mActionTable[tskidstr] != null)
                                {
                                    DTORequest dtoTaskRemove = (DTORequest)mActionTable[tskidstr];
                                    mActionTable.Remove(tskidstr);
                                    TaskCleanUp(dtoTaskRemove);
                                }
                                mActionTable.Add(tskidstr, newTask);
                                if (logger.IsDebugEnabled) { logger.Debug("Added action task to queue with ID: " + tskid); }
                            }
                            catch (Exception ex1)
                            {
                                result = false;
                                if (logger.IsErrorEnabled) { logger.Error("Failed to action disco task: " + tskid); }
                                if (logger.IsErrorEnabled) { logger.Error(ex1); }
                            }
                        }
                        if (logger.IsDebugEnabled)
                        {
                            try
                            {
                                string sb5 = "Retrieved action tasks from central server:" + Environment.NewLine;
                                foreach (T_Action remediationTask in remediationTaskArray)
                                {
                                    sb5 += string.Format("Action ID: {0}, ActionName: {1}, ActionType: {2}, Parameters: ", remediationTask.ActionID, remediationTask.ActionName, remediationTask.ActionType);
                                    foreach (T_Parameter parameter in remediationTask.Parameters)
                                    {
                                        sb5 += string.Format("({0}/{1}) ", parameter.PKey, parameter.PValue);
                                    }
                                    sb5 += Environment.NewLine;
                                }
                                logger.Debug(sb5);

                                sb5 = "All DTORequest objects in ActionTable:" + Environment.NewLine;
                                foreach (DTORequest taskItem in mActionTable.Values)
                                {
                                    sb5 += string.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ", taskItem.TaskID, taskItem.ServiceID, taskItem.GetType(), taskItem.DLLName, taskItem.ImplementationClassName);
                                    IDictionaryEnumerator enumerator2 = taskItem.getTaskParameter().GetEnumerator();
                                    while (enumerator2.MoveNext())
                                    {
                                        sb5 += string.Format("({0}/{1}) ", enumerator2.Key, enumerator2.Value);
                                    }
                                    sb5 += Environment.NewLine;
                                }
                                logger.Debug(sb5);
                            }
                            catch (Exception e) { if (logger.IsErrorEnabled) { logger.Error(e, e); } }
                        }
                    }
                }
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateActionTask() : End"); }
            }
            catch (Exception ex2)
            {
                result = false;
                if (logger.IsErrorEnabled) { logger.Error("Failed to retrieve Action Task List: " + ex2.Message); }
            }
            return result;
        }

        /// <summary>
        /// Update module dlls
        /// </summary>
        private void UpdateModuleDlls()
        {
            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateModuleDlls() : Begin"); }

                // Walks the module map built from the last ListModules call. A module file is
                // downloaded when it is missing or older than the server's version.
                Hashtable moduleMap = ServiceToDllMap.Instance.getModuleMap();
                Hashtable updateStatusTable = new Hashtable();
                foreach (T_MMS_Module module in moduleMap.Values)
                {
                    if (updateStatusTable[module.Filename] == null)
                    {
                        string moduleFile = GetModuleFilePath(module.Filename);
                        if (moduleFile == null)
                        {
                            if (logger.IsErrorEnabled) { logger.ErrorFormat("The module file name {0} does not resolve to a file in the modules folder, skipping it.", module.Filename); }
                            continue;
                        }
                        // A missing file is downloaded first and its version is read afterwards.
                        // If the downloaded file is still older than the server version, the check
                        // below downloads it a second time.
                        if (!System.IO.File.Exists(moduleFile))
                        {
                            if (logger.IsInfoEnabled) { logger.InfoFormat("The module dll {0} is out of date, downloading the dll file ...", module.Filename); }
                            FileDownloader.DownloadFromServer(ServiceToDllMap.Instance.getDownloadPath((System.Int32)module.ServiceID), moduleFile);
                        }
                        string fileVersion = FileIOHelper.FileVersion(moduleFile);
                        if (fileVersion == null)
                        {
                            fileVersion = "0.0.0.0";
                        }
                        if (module.Version != null)
                        {
                            // new Version throws on text such as "2" or "abc". The outer catch
                            // then stops checking the remaining modules.
                            Version dtoVersion = new Version(module.Version);
                            Version localVersion = new Version(fileVersion);
                            if (dtoVersion > localVersion)
                            {
                                if (logger.IsInfoEnabled) { logger.InfoFormat("The module dll {0} is out of date, downloading the dll file ...", module.Filename); }
                                FileDownloader.DownloadFromServer(ServiceToDllMap.Instance.getDownloadPath((System.Int32)module.ServiceID), moduleFile);
                            }
                        }
                        updateStatusTable.Add(module.Filename, fileVersion);
                    }
                    // The status table is cleared after each module, so repeated file names are
                    // checked again rather than skipped.
                    updateStatusTable.Clear();
                }
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateModuleDlls() : End"); }
            }
            catch (Exception ex2)
            {
                if (logger.IsErrorEnabled) { logger.Error("Failed to update module dlls.", ex2); }
            }
        }

        /// <summary>
        /// Update module upgrade task
        /// </summary>
        private bool UpdateModuleUpgradeTask(T_MMS_Module[] moduleArray)
        {
            bool returnValue = true;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateModuleUpgradeTask() : Begin"); }

                if (logger.IsInfoEnabled) { logger.Info("Preparing to create a module upgrade task ..."); }

                // get current module information
                if (moduleArray == null)
                {
                    if (logger.IsInfoEnabled) { logger.Info("The moduleArray is empty, failed to create a module upgrade task."); }
                    return false;
                }

                // The lock is held for the whole pass, because the upgrade task is added to
                // mTaskTable at the end.
                lock (mTaskTable)
                {
                    Hashtable moduleTable = new Hashtable();
                    Hashtable dllTable = new Hashtable();

                    // setup the list that need to be upgraded
                    if (logger.IsInfoEnabled) { logger.Info("Generating a upgrade list ..."); }
                    foreach (T_MMS_Module module in moduleArray)
                    {
                        // dllTable caches the local version per file name for this call, so
                        // several modules that share one file read it once.
                        if (dllTable[module.Filename] == null)
                        {
                            string moduleFile = GetModuleFilePath(module.Filename);
                            if (moduleFile == null)
                            {
                                if (logger.IsErrorEnabled) { logger.ErrorFormat("The module file name {0} does not resolve to a file in the modules folder, skipping it.", module.Filename); }
                                continue;
                            }
                            if (!System.IO.File.Exists(moduleFile))
                            {
                                if (logger.IsInfoEnabled) { logger.InfoFormat("The module dll {0} does not exist, downloading the file ...", module.Filename); }
                                // A missing file is downloaded from the module's own DownloadPath
                                // and skipped for this pass. It is not cached, so another module
                                // with the same file name downloads it again.
                                FileDownloader.DownloadFromServer(module.DownloadPath, moduleFile);
                                continue;
                            }

                            string fileVersion = FileIOHelper.FileVersion(moduleFile);
                            if (fileVersion == null)
                            {
                                fileVersion = "0.0.0.0";
                            }
                            dllTable.Add(module.Filename, fileVersion);
                        }

                        // For each file name, the first module whose version is newer than the
                        // local file is kept. With a local 1.0 and entries 1.0 then 2.0, the 2.0
                        // entry is kept.
                        if (moduleTable[module.Filename] == null)
                        {
                            if (module.Version != null)
                            {
                                Version dtoVersion = new Version(module.Version);
                                Version localVersion = new Version(dllTable[module.Filename].ToString());
                                if (dtoVersion > localVersion)
                                {
                                    moduleTable.Add(module.Filename, module);
                                }
                            }
                        }
                    } // end of generating the module upgrade list

                    // create manual tasks for upgrade
                    if (moduleTable.Count > 0)
                    {
                        if (logger.IsInfoEnabled) { logger.Info("Faking a module upgrade task ..."); }
                        string[] moduleList = new string[moduleTable.Count];
                        int index = 0;
                        foreach (T_MMS_Module dto in moduleTable.Values)
                        {
                            moduleList[index++] = dto.Filename;
                        }
                        // All outdated files go into one request, so a single upgrade task covers
                        // every module.
                        DTORequest fakeTask = DTORequestBuilder.BuildUpgradeTaskRequest(moduleList);
                        if (logger.IsInfoEnabled) { logger.Info("Built an upgrade task request"); }
                        string tskid = fakeTask.TaskID.ToString();
                        // If a task with this TaskID is already queued, it stays and the new file
                        // list is not used. The method still returns true.
                        if (mTaskTable[tskid] == null)
                        {
                            mTaskTable.Add((tskid), fakeTask);
                        }
                        if (logger.IsDebugEnabled) { logger.Debug("Added upgrade task to queue with ID: " + tskid); }
                    }

                    moduleTable.Clear();
                    dllTable.Clear();
                }

                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateModuleUpgradeTask() : End"); }
            }
            catch (Exception ex2)
            {
                returnValue = false;
                if (logger.IsErrorEnabled) { logger.Error("Failed to create a module upgrade task.", ex2); }
            }
            return returnValue;
        }

        /// <summary>
        /// Update Veritas Disco task list
        /// </summary>
        private bool UpdateVeritasDiscoTask(bool changedOnly)
        {
            bool result = true;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateVeritasDiscoTask() : Begin"); }

                ServerProxy proxy = ServerProxy.Instance;
                // false loads every job, and true loads only new or changed ones. A null answer
                // counts as success.
                T_DiscoveryJobConfig[] discoJobArray = proxy.getVeritasDiscoJobTaskList(changedOnly);// Returns list of new/Changed jobs for the Appliance
                

                if (discoJobArray != null)
                {
                    lock (mVeritasDiscoTaskTable)
                    {
                        foreach (T_DiscoveryJobConfig job in discoJobArray)
                        {
                            string tskid = job.DiscoveryJobID.ToString();
                            try
                            {                               

                                DTORequest newTask = DTORequestBuilder.BuildVeritasDiscoTaskRequest(job, tskid);
                                // An existing entry under the same DiscoveryJobID is cleaned up
                                // and replaced. A cleanup exception fails only this job.
                                if (mVeritasDiscoTaskTable[tskid] != null)
                                {
                                    DTORequest dtoTaskRemove = (DTORequest)mVeritasDiscoTaskTable[tskid];
                                    mVeritasDiscoTaskTable.Remove(tskid);
                                    TaskCleanUp(dtoTaskRemove);
                                }
                                mVeritasDiscoTaskTable.Add(tskid, newTask);

                                if (logger.IsDebugEnabled) { logger.Debug("Added Veritas Disco task to queue with ID: " + tskid); }
                            }
                            catch (Exception ex1)
                            {
                                result = false;
                                if (logger.IsErrorEnabled) { logger.Error("Failed to add Veritas Disco task: " + tskid); }
                                if (logger.IsErrorEnabled) { logger.Error(ex1); }
                            }
                        }
                        if (logger.IsDebugEnabled)
                        {
                            try
                            {
                                string sb3 = "Retrieved veritas disco tasks from central server:" + Environment.NewLine;
                                foreach (T_DiscoveryJobConfig job in discoJobArray)
                                {
                                    sb3 += string.Format("Job ID: {0}, DiscoveryID: {1}, Parameters: ", job.DiscoveryJobID, job.DiscoveryID);
                                    foreach (T_ConfigValue discoverConfig in job.Configs)
                                    {
                                        sb3 += string.Format("({0}/{1}) ", discoverConfig.pKey, discoverConfig.pValue);
                                    }
                                    sb3 += Environment.NewLine;
                                }
                                logger.Debug(sb3);

                                sb3 = "All DTORequest objects in VeritasDiscoTaskTable:" + Environment.NewLine;
                                foreach (DTORequest taskItem in mVeritasDiscoTaskTable.Values)
                                {
                                    sb3 += string.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ", taskItem.TaskID, taskItem.ServiceID, taskItem.GetType(), taskItem.DLLName, taskItem.ImplementationClassName);
                                    IDictionaryEnumerator enumerator2 = taskItem.getTaskParameter().GetEnumerator();
                                    while (enumerator2.MoveNext())
                                    {
                                        sb3 += string.Format("({0}/{1}) ", enumerator2.Key, enumerator2.Value);
                                    }
                                    sb3 += Environment.NewLine;
                                }
                                logger.Debug(sb3);
                            }
                            catch (Exception e) { if (logger.IsErrorEnabled) { logger.Error(e, e); } }
                        }
                    }
                }
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateVeritasDiscoTask() : End"); }
            }
            catch (Exception ex2)
            {
                result = false;
                if (logger.IsErrorEnabled) { logger.Error("Failed to retrieve Veritas Disco Task List.", ex2); }
            }
            return result;
        }

        /// <summary>
        /// Update status priority information
        /// </summary>
        private bool UpdateStatepriority()
        {
            bool retValue = false;

            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateStatepriority() : Begin"); }

                // Update statepriority if required
                T_TasksStateStatusPriority[] statePriorityArray = null;
                ServerProxy proxy = ServerProxy.Instance;
                // The server result comes back through the out parameter. A null array returns
                // false, so mStatePriorityUpdate stays set.
                proxy.getTaskStateStatusPriority(out statePriorityArray);

                if (statePriorityArray != null)
                {
                    if (logger.IsInfoEnabled) { logger.Info("Updating statepriority section in config file..."); }
                    StatePriority.Instance.UpdateStatepriority(statePriorityArray);
                    statePriorityArray = null;
                    retValue = true;
                }

                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.updateStatepriority() : End"); }
            }
            catch (Exception ex2)
            {
                if (logger.IsErrorEnabled) { logger.Error("Failed to update statepriority configuration.", ex2); }
            }
            return retValue;
        }

        /// <summary>
        /// Logs a message to the central server to tell the server that the ApplianceResarted.
        /// </summary>
        private void SendApplianceRestartedMsg()
        {
            try
            {
                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.SendApplianceRestartedMsg() : Begin"); }

                ServerProxy proxy = ServerProxy.Instance;
                // A failure is logged and not rethrown, so it does not stop the rest of the first
                // refresh.
                proxy.SendApplianceRestartedMessage();

                if (logger.IsDebugEnabled) { logger.Debug("TaskHandler.SendApplianceRestartedMsg() : End"); }
            }
            catch (Exception ex2)
            {
                if (logger.IsErrorEnabled) { logger.Error("Failed to SendApplianceRestartedMsg.", ex2); }
            }
        }

        /// <summary>
        /// These accessors return the live tables. Callers must lock the returned table, just as
        /// the handler does, before they read or change it.
        /// </summary>
        public Hashtable GetScanTaskTable()
        {
            return mTaskTable;
        }

        public Hashtable GetActionTaskTable()
        {
            return mActionTable;
        }

        public Hashtable GetAssetTaskTable()
        {
            return mAssetTaskTable;
        }

        public Hashtable GetInterfaceTaskTable()
        {
            return mInterfaceTaskTable;
        }

        public Hashtable GetVeritasDiscoTaskTable()
        {
            return mVeritasDiscoTaskTable;
        }

        private static string GetModuleFilePath(string fileName)
        {
            // Resolves a module file name under the modules folder next to the base directory. It
            // returns null when the combined, normalized path does not lie strictly inside that
            // folder. For example, a name that climbs upward with ".." resolves outside the
            // folder, and an empty name resolves to the folder itself; both give null.
            string modulesDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\modules\"));
            string moduleFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\modules\" + fileName));
            // The length check rejects a path equal to the folder itself. The ordinal,
            // case-insensitive prefix check matches how Windows compares paths. Both checks run
            // after GetFullPath, so relative segments are already collapsed.
            if (moduleFile.Length <= modulesDir.Length || !moduleFile.StartsWith(modulesDir, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return moduleFile;
        }

        /// <summary>
        /// Disposes a task's module-side resources by creating an instance of its implementation
        /// class from its DLL and calling CleanUp on it. Every removal from a task table goes
        /// through here before the old request is dropped. If the instance cannot be created, the
        /// exception reaches the caller; ProcessTasks catches it and logs it.
        /// </summary>
        private void TaskCleanUp(DTORequest taskParameter)
        {
            // Clean up resource thru reflection; a task no module runs (a remediation action) has none
            taskParameter.getTaskParameter();
            if (string.IsNullOrEmpty(taskParameter.DLLName))
            {
                return;
            }
            string className = taskParameter.ImplementationClassName;
            // The cleanup instance comes from the factory by DLL and class name. A factory
            // exception reaches the Update method or ProcessTasks that called here, whose catch
            // treats it as a failure of that task.
            NBaseModule bm = InstanceFactory.GetInstanceOfClass(taskParameter.DLLName, className);
          
            bm.CleanUp(taskParameter);
        }

        /// <summary>
        /// Logs each module file once with the first version seen for it.
        /// </summary>
        private void LogModuleList(T_MMS_Module[] moduleArray)
        {
            if (logger.IsDebugEnabled)
            {
                Hashtable moduleDict = new Hashtable();
                logger.DebugFormat("Module List:");
                foreach (T_MMS_Module module in moduleArray)
                {
                    if (!moduleDict.Contains(module.Filename))
                    {
                        moduleDict.Add(module.Filename, module.Version);
                    }

                }
                foreach (string key in moduleDict.Keys)
                {
                    logger.DebugFormat(key + " - " + moduleDict[key]);
                }
            }
        } 
    }
}
