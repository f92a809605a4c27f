/*
 * Drives a patch-management agent. It copies schedule, popup, power and probe-cache settings from
 * a Profile into fields. It registers named scheduler tasks for detection, install and
 * notification, plus a system wake-up, and reacts to scheduler callbacks and to approval and
 * install events. Enable subscribes to the ApprovalsMngr and InstallMngr events and starts the
 * registry-watching task; Disable reverses both, and ProfileChanged compares the profile with the
 * stored fields and re-registers only what changed. Install requests pass through OnInstall, which
 * needs a probe cache and may instead arm a one-shot timer or wait for CacheSourceChanged. Enable,
 * Disable and ProfileChanged share one lock; the callbacks do not take it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using NUSClientPublic;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.PatchManagement.Utilities;
using System.Diagnostics;
using dradaria.agent.framework.WindowsUpdate;
using PopupController;
using System.Timers;
using dradaria.agent.framework.util;
using System.Globalization;


namespace PatchManager
{
    /// <summary>
    /// Next install and detection times are held as UTC and handed to PatchManager as local time.
    /// </summary>
    class Controller : IController
    {
        

        private readonly AgentLog _logger;
        /// <summary>
        /// Read only by Enable and ProfileChanged; the fields below are snapshots of it, kept so
        /// ProfileChanged can tell which settings changed.
        /// </summary>
        private Profile _profile;
        private readonly object _lock;
        private bool _enabled;
        /// <summary>
        /// Last approval count seen, compared in OnInstallCountChanged so a patch service scan runs
        /// only when the count actually moves.
        /// </summary>
        private int _approvalCount;
        private string _installSchedule;
        private string _detectionSchedule;
        private int _showNotificationTimeInMins;
        private int _showNotificationIntervalInMins;
        private bool _powerManagementEnabled;
        private bool _installEnabled;
        private bool _showAdminPopup;
        private bool _showUserPopup;
        private bool _probeCacheTimeoutEnabled;
        private int _cacheTimeoutInMins;
        /// <summary>
        /// Immediate flag of the install that was deferred for lack of a probe cache; the timer and
        /// CacheSourceChanged launch with this same mode.
        /// </summary>
        private bool _cacheTimeoutInstallImmediate;
        /// <summary>
        /// Null when the install schedule is not registered, failed to register, or has been
        /// unregistered; notifications and wake-up registration refuse to run while it is null.
        /// </summary>
        private DateTime? _nextInstallEventUtc;
        private DateTime? _nextDetectionEventUtc;


        private PopupController.PopupController _notificationController;
        private SystemWakeUp _systemWakeUp;
        /// <summary>
        /// Background loop started by Enable and stopped through the token source below when
        /// Disable cancels it.
        /// </summary>
        private Task _wuaTemperProofing;
        private CancellationTokenSource _wuaTemperProofingCancel;

        /// <summary>
        /// One-shot timer that launches a deferred install once the probe-cache wait expires; its
        /// interval is set in CanTriggerInstall each time it is armed.
        /// </summary>
        private readonly System.Timers.Timer _noCacheTimer;

        


        public Controller(Profile profile)
        {
            // The two layouts differ only in the marker, so trace lines can be told apart from
            // regular ones in the same output.
            _logger = new AgentLog(LogManager.GetLogger(typeof(Controller)));
            _logger.SetRegularLayout(new log4net.Layout.PatternLayout("[%thread] %d %-5p %m%n"));
            _logger.SetTraceLayout(new log4net.Layout.PatternLayout("[%thread] %d <<*>> %m%n"));
            _lock = new object();
            _profile = profile;
            _notificationController = new PopupController.PopupController(true);
            // Popup answers (apply now or later) come back through OnNotificationResponse.
            _notificationController.UpdatesPopupResponse += new PopupController.PopupController.UpdatesPopupResponseHandler(OnNotificationResponse);
            _systemWakeUp = new SystemWakeUp();
            _nextInstallEventUtc = null;
            _nextDetectionEventUtc = null;
            _noCacheTimer = new System.Timers.Timer();
            _noCacheTimer.Elapsed += new ElapsedEventHandler(OnNoCacheTimer);
            // AutoReset false makes Elapsed fire once per arming; OnNoCacheTimer also switches the
            // timer off before acting.
            _noCacheTimer.AutoReset = false;
            _noCacheTimer.Enabled = false;
            
            
        }

        
        #region IController Members


        // evaluate nextEventUtc and PatchManager will be updated
        public void OnDetection(DateTime? nextEventUtc)
        {
            // Missing times are logged as an empty string rather than failing on the null.
            _logger.TraceFormat("Next detection event will be triggered on {0}",
                nextEventUtc.HasValue ? nextEventUtc.Value.ToLocalTime().ToString(CultureInfo.InvariantCulture) : "");
            
            _nextDetectionEventUtc = nextEventUtc;

            // Publishes the new detection time to PatchManager and runs a real-time asset scan
            // followed by a patch service scan.
            UpdateAssetAndPatchServiceRealTime("detection");
        }


        // start/continue install
        public void OnInstall(DateTime? nextEventUtc, bool installImmediate = false)
        {
            _logger.TraceFormat("Next install event will be triggered on [{0}]", 
                nextEventUtc.HasValue ? nextEventUtc.Value.ToLocalTime().ToString(CultureInfo.InvariantCulture) : "");

            // A null argument keeps the previously known install time, so a callback without a
            // next time does not erase the schedule used by notifications and wake-up.
            if (nextEventUtc.HasValue)
            {
                _nextInstallEventUtc = nextEventUtc.Value;
            }

            PatchManager.Instance.NextInstallEvent = _nextInstallEventUtc.HasValue ? _nextInstallEventUtc.Value.ToLocalTime() : (DateTime?)null;
                
            
            

            // Without a probe cache this either refuses outright or arms the cache-wait timer; in
            // both cases nothing is launched now.
            if (!CanTriggerInstall(installImmediate))
            {
                return;
            }

            if (_logger.IsWarnEnabled) _logger.WarnFormat("OnInstall: Install type: {0}", installImmediate);
 
            // An immediate request skips the busy check and is handed to the install manager even
            // while another install runs.
            if (InstallMngr.Instance.IsBusy && !installImmediate)
            {
                if (_logger.IsWarnEnabled) _logger.Warn("Install is already in progress");
                return;    
            }

            _logger.Trace("Started install thread");
            InstallMngr.Instance.LaunchInstallThread(installImmediate);
            PatchManager.Instance.InstallingUpdates = true;
        }

        // show nofication
        public void OnNotification(DateTime? nextEventUtc)
        {
            // Clears any queued notification first so at most one notification task stays
            // registered after this callback.
            UnregisterNotifications();

            // With nothing approved no popup is shown, but an interval notification is still
            // queued so a later approval before the install time is announced.
            if (ApprovalsMngr.Instance.CurrentInstallCount <= 0)
            {
                _logger.Trace("Not showing notification as there are no approved updates");
                RegisterIntervalNotification();
                return;
            }

            if (!_nextInstallEventUtc.HasValue)
            {
                if (_logger.IsErrorEnabled) _logger.Error("Couldn't show notification as next install time is null");
                return;
            }

            // When the popup cannot be shown now, the interval notification retries after the
            // configured interval instead of dropping the reminder.
            if (!_notificationController.CanShowUpdatesPopup(_showAdminPopup, _showUserPopup))
            {
                _logger.Trace("Not showing notification. Requirement to show notification is not met");
                RegisterIntervalNotification();
                return;
            }

            // The third argument is false here and true in OnStartingInstall, where the time
            // passed is the current time.
            _notificationController.ShowUpdatesPopup(ApprovalsMngr.Instance.CurrentInstallCount, _nextInstallEventUtc.Value.ToLocalTime(), false, _showAdminPopup, _showUserPopup);
        }

        public bool IsEnabled()
        {
            return _enabled;
        }

        public void Enable()
        {

            lock (_lock)
            {
                _logger.Trace("Patch management is enabled");
                // A fresh token source per Enable; Disable cancels it, which ends the loop at its
                // next check.
                _wuaTemperProofingCancel = new CancellationTokenSource();
                // The lambda reads the token source field when the task runs, after it has been
                // assigned on the line above.
                _wuaTemperProofing = new Task(() => WuaTemperProofing(_wuaTemperProofingCancel.Token),_wuaTemperProofingCancel.Token);
                _wuaTemperProofing.Start();

                
                _enabled = true;
                _showAdminPopup = _profile.ShowAdminPopup;
                _showUserPopup = _profile.ShowUserPopup;
                _showNotificationTimeInMins = _profile.ShowPopupTimeInMins;
                _showNotificationIntervalInMins = _profile.ShowPopupIntervalInMins;

                _probeCacheTimeoutEnabled = _profile.ProbeCacheTimeoutEnabled;
                _cacheTimeoutInMins = _profile.ProbeCacheTimeoutInMins;
                
                _powerManagementEnabled = _profile.PowerManagementEnabled;
                _installEnabled = _profile.InstallScheduleEnabled;
                _installSchedule = _profile.InstallSchedule;
                _detectionSchedule = _profile.DetectionSchedule;

                // Order matters: RegisterInstallSchedule fills _nextInstallEventUtc, which
                // RegisterPowerManagement and RegisterNotifications need, otherwise they log an
                // error and return.
                RegisterDetectionSchedule();
                if (_installEnabled)
                {
                    RegisterInstallSchedule();
                }
                if (_installEnabled && _powerManagementEnabled)
                {
                    RegisterPowerManagement();
                }
                if (_installEnabled && (_showAdminPopup || _showUserPopup))
                {
                    RegisterNotifications();
                }


                // Baseline for OnInstallCountChanged, taken before subscribing so the first event
                // is compared against the current count.
                _approvalCount = ApprovalsMngr.Instance.CurrentInstallCount;
                ApprovalsMngr.Instance.InstallSchedule = _installEnabled;
                // bind to events
                ApprovalsMngr.Instance.InstallCountChanged += new ApprovalsMngr.InstallCountChangedHandler(OnInstallCountChanged);
                ApprovalsMngr.Instance.ImmediateInstall += new ApprovalsMngr.ImmediateInstallHandler(OnInstallImmediate);
                ApprovalsMngr.Instance.PatchDeclined += new ApprovalsMngr.PatchDeclinedHandler(OnPatchDeclined);
                InstallMngr.Instance.StartingInstall += new InstallMngr.StartingInstallHandler(OnStartingInstall);
                InstallMngr.Instance.InstallFinished += new InstallMngr.InstallFinishedHandler(OnInstallFinished);

                // Pushes the install time just computed by RegisterInstallSchedule, or null when
                // install scheduling is off.
                PatchManager.Instance.NextInstallEvent = _nextInstallEventUtc.HasValue ? _nextInstallEventUtc.Value.ToLocalTime() : (DateTime?)null;

                CacheMonitor.Instance.Start();

                // The handlers are attached above, so any events raised during this refresh reach
                // this controller.
                ApprovalsMngr.Instance.RefreshApprovals();

                UpdateAssetAndPatchServiceRealTime("patch management enable");

            }

        }


        public void Disable()
        {
            lock (_lock)
            {
                _logger.Trace("Patch management is disabled");

                // Switching the timer off drops any install that was waiting for a probe cache.
                if (_noCacheTimer.Enabled)
                {
                    _noCacheTimer.Enabled = false;
                }

                CacheMonitor.Instance.Stop();
         
                // Clears the published detection time; the true argument matches the real-time
                // call in UpdateAssetAndPatchServiceRealTime.
                PatchManager.Instance.SetNextDetectionEvent(null, true);


                PatchManager.Instance.NextInstallEvent = null;
 
                // unbind from events
                ApprovalsMngr.Instance.InstallCountChanged -= new ApprovalsMngr.InstallCountChangedHandler(OnInstallCountChanged);
                // Removing a newly created delegate works because delegates compare equal by
                // target and method, matching the instances added in Enable.
                ApprovalsMngr.Instance.ImmediateInstall -= new ApprovalsMngr.ImmediateInstallHandler(OnInstallImmediate);
                ApprovalsMngr.Instance.PatchDeclined -= new ApprovalsMngr.PatchDeclinedHandler(OnPatchDeclined);
                InstallMngr.Instance.StartingInstall -= new InstallMngr.StartingInstallHandler(OnStartingInstall);
                InstallMngr.Instance.InstallFinished -= new InstallMngr.InstallFinishedHandler(OnInstallFinished);

                // Notifications and wake-up go first; UnregisterInstallSchedule then nulls the
                // install time they are based on.
                UnregisterNotifications();
                UnregisterPowerManagement();
                UnregisterInstallSchedule();

                // Runs a last asset and patch service scan while the detection time is still set;
                // UnregisterDetectionSchedule then clears it.
                UpdateAssetAndPatchServiceRealTime("patch management disabled");
                UnregisterDetectionSchedule();

                // The loop notices cancellation within about one second, because it sleeps one
                // second between checks.
                if (_wuaTemperProofingCancel != null) _wuaTemperProofingCancel.Cancel();

                // The times are nulled last, so a later Enable starts from no schedule until
                // registration fills them again.
                _enabled = false;
                _nextInstallEventUtc = null;
                _nextDetectionEventUtc = null;
            }
        }

        public void ProfileChanged()
        {
            lock (_lock)
            {
                _logger.Trace("Profile changed");

                // All profile values are read into locals first so each comparison below is
                // against one consistent snapshot.
                bool showAdminPopup = _profile.ShowAdminPopup;
                bool showUserPopup = _profile.ShowUserPopup;
                int showNotificationTimeInMins = _profile.ShowPopupTimeInMins;
                int showNotificationIntervalInMins = _profile.ShowPopupIntervalInMins;
                bool powerManagementEnabled = _profile.PowerManagementEnabled;
                bool installSchedulingEnabled = _profile.InstallScheduleEnabled;
                string installSchedule = _profile.InstallSchedule;
                string detectionSchedule = _profile.DetectionSchedule;
                bool probeCacheTimeoutEnabled = _profile.ProbeCacheTimeoutEnabled;

                bool forceSync = false;

                // A flip of the cache-timeout setting forces a resync only when PatchManager has
                // no download source.
                if (probeCacheTimeoutEnabled != _probeCacheTimeoutEnabled)
                {
                    if (PatchManager.Instance.DownloadSource == null)
                    {
                        forceSync = true;
                    }
                }
                _probeCacheTimeoutEnabled = probeCacheTimeoutEnabled;
                _cacheTimeoutInMins = _profile.ProbeCacheTimeoutInMins;
                // Turning the cache timeout off cancels an install that was already waiting for
                // the cache.
                if (!_probeCacheTimeoutEnabled && _noCacheTimer.Enabled)
                {
                    _logger.Warn("Wait for cache timeout is turned off in profile");
                    _noCacheTimer.Enabled = false;
                }

                bool detectionScheduleChanged = false;
                // Ordinal comparison: any character difference, including case, re-registers the
                // detection task, and two nulls count as equal.
                if (string.CompareOrdinal(detectionSchedule, _detectionSchedule) != 0)
                {
                    detectionScheduleChanged = true;
                    _detectionSchedule = detectionSchedule;
                    UnregisterDetectionSchedule();
                    RegisterDetectionSchedule();
                }

                bool installSchedEnabled = false;
                bool installSchedDisabled = false;
                bool installSchedChanged = false;
                // Toggling install scheduling also takes the current schedule text, so enabling
                // registers the latest schedule rather than the stored one.
                if (installSchedulingEnabled != _installEnabled)
                {
                    _installEnabled = installSchedulingEnabled;
                    _installSchedule = installSchedule;
                    if (_installEnabled)
                    {
                        installSchedEnabled = true;
                        RegisterInstallSchedule();
                    }
                    else
                    {
                        installSchedDisabled = true;
                        // Disabling install scheduling also drops an install that was waiting for
                        // a probe cache.
                        if (_noCacheTimer.Enabled)
                        {
                            _noCacheTimer.Enabled = false;
                        }
                        UnregisterInstallSchedule();
                    }
                }
                else if (string.CompareOrdinal(installSchedule, _installSchedule) != 0)
                {
                    _installSchedule = installSchedule;
                    // When install scheduling is off, a changed schedule is only stored and gets
                    // registered later when scheduling is enabled.
                    if (_installEnabled)
                    {
                        installSchedChanged = true;
                        UnregisterInstallSchedule();
                        RegisterInstallSchedule();
                    }
                }

                // Popup switches changed: the old notification task is removed only if one could
                // exist, then a new one is registered under the new switches and timing.
                if (showAdminPopup != _showAdminPopup || showUserPopup != _showUserPopup)
                {
                    // Checks the old switches, because they decide whether a notification task
                    // could have been registered.
                    if (_showAdminPopup || _showUserPopup)
                    {
                        UnregisterNotifications();
                    }
                    _showAdminPopup = showAdminPopup;
                    _showUserPopup = showUserPopup;
                    _showNotificationTimeInMins = showNotificationTimeInMins;
                    _showNotificationIntervalInMins = showNotificationIntervalInMins;

                    if (_installEnabled && (_showAdminPopup || _showUserPopup))
                    {
                        RegisterNotifications();
                    }
                }
                else if (_showNotificationTimeInMins != showNotificationTimeInMins
                    || _showNotificationIntervalInMins != showNotificationIntervalInMins)
                {
                    _showNotificationTimeInMins = showNotificationTimeInMins;
                    _showNotificationIntervalInMins = showNotificationIntervalInMins;
                    UnregisterNotifications();
                    if (_installEnabled && (_showAdminPopup || _showUserPopup))
                    {
                        RegisterNotifications();
                    }
                }
                else
                {
                    if (installSchedEnabled)
                    {
                        if (_showAdminPopup || _showUserPopup)
                        {
                            RegisterNotifications();
                        }
                    }
                    if (installSchedDisabled)
                    {
                        if (_showAdminPopup || _showUserPopup)
                        {
                            UnregisterNotifications();
                        }
                    }
                    if (installSchedChanged)
                    {
                        if (_showAdminPopup || _showUserPopup)
                        {
                            UnregisterNotifications();
                            RegisterNotifications();
                        }
                    }
                }

                // Records the direction of a power-management toggle; the combined decision
                // follows below.
                bool powerManageEnabled = false;
                bool powerManageDisabled = false;
                if (powerManagementEnabled != _powerManagementEnabled)
                {
                    _powerManagementEnabled = powerManagementEnabled;

                    if (_powerManagementEnabled)
                    {
                        powerManageEnabled = true;
                    }
                    else
                    {
                        powerManageDisabled = true;
                    }
                }

                // Removal wins: if either power management or install scheduling was turned off,
                // the wake-up is cancelled even when another setting was turned on.
                if (powerManageDisabled || installSchedDisabled)
                {
                    UnregisterPowerManagement();
                }
                else if (powerManageEnabled || installSchedEnabled || installSchedChanged)
                {
                    // Re-registration needs both settings on; an existing wake-up is cancelled
                    // first so only one wake time stays armed.
                    if (_powerManagementEnabled && _installEnabled)
                    {
                        if (_systemWakeUp.IsWakeUp)
                        {
                            UnregisterPowerManagement();
                        }                        
                        RegisterPowerManagement();
                    }
                }

                // Any schedule change or a forced resync republishes both times to PatchManager
                // and requests a patch service scan.
                if (installSchedEnabled || installSchedDisabled || installSchedChanged || detectionScheduleChanged || forceSync)
                {
                    ApprovalsMngr.Instance.InstallSchedule = _installEnabled;
                    PatchManager.Instance.SetNextDetectionEvent(_nextDetectionEventUtc.HasValue ? _nextDetectionEventUtc.Value.ToLocalTime() : (DateTime?)null);
                    PatchManager.Instance.NextInstallEvent = _nextInstallEventUtc.HasValue ? _nextInstallEventUtc.Value.ToLocalTime() : (DateTime?)null;
                    UpdatePatchService("profile changed");
                }


            }
        }

        public void UpdatePatchService(string caller)
        {
            // LaunchPatchServiceScan reports whether a scan actually started; the trace is written
            // only then.
            bool triggered = PatchManager.Instance.LaunchPatchServiceScan();
            if (triggered)
            {
                _logger.TraceFormat("Triggered patch service scan ({0})", caller);
            }
        }

        public void RefreshApprovals()
        {
            // Refresh is refused while disabled or while installing, so approvals don't change
            // under a running install.
            if (!IsEnabled())
            {
                if (_logger.IsWarnEnabled) _logger.Warn("Patch management is disabled. Cannot refresh approvals");
                return;
            }

            if (InstallMngr.Instance.IsBusy)
            {
                if (_logger.IsWarnEnabled) _logger.Warn("Installation is in progress. Cannot refresh approvals");
                return;
            }

            _logger.Trace("Refreshing approvals");
            ApprovalsMngr.Instance.RefreshApprovals();
            UpdatePatchService("refresh approvals");
        }

        public void RefreshPatchThis()
        {
            // Same busy guard as RefreshApprovals; the refresh itself is left to ThirdPartyMngr.
            if (InstallMngr.Instance.IsBusy)
            {
                if (_logger.IsWarnEnabled) _logger.Warn("Installation is in progress. Cannot refresh third party patch exe");
                return;
            }

            _logger.Trace("Refreshing third party patch exe");
            ThirdPartyMngr.Instance.RefreshPatchThis();

        }

        public void CacheSourceChanged(string cacheSource)
        {
            // A null or empty source is not treated as a cache becoming available.
            if (string.IsNullOrEmpty(cacheSource))
            {
                return;
            }
            Approvals approvals = ApprovalsMngr.Instance.CurrentApprovals();
            // Acts only when something is due now (install-now or uninstall-now); scheduled-only
            // approvals wait for their install event.
            if (approvals.InstallNowCount() > 0 || approvals.UninstallNowCount() > 0)
            {
                _logger.TraceFormat("Cache [{0}] is available. Triggering install", cacheSource);
                // The cache wait is over, so the pending delayed install is stopped.
                _noCacheTimer.Enabled = false;
                // OnInstall re-runs CanTriggerInstall, which now finds the cache, using the mode
                // saved when the install was deferred.
                OnInstall(_nextInstallEventUtc, _cacheTimeoutInstallImmediate);
            }
   
        }

        #endregion

        
        private void OnInstallCountChanged(object sender, int approvalCount)
        {
            _logger.TraceFormat("ApprovalCount [{0}]",approvalCount);

            // A patch service scan runs only when the count differs from the last one seen, for
            // example 3 to 4, not 4 to 4.
            if (approvalCount != _approvalCount)
            {
                string reason = "install count changed";
                UpdatePatchService(reason);
            }

            _approvalCount = approvalCount;

            // With nothing approved, a pending wake-up has no purpose and is cancelled.
            if (_approvalCount == 0)
            {
                if (_systemWakeUp.IsWakeUp)
                {
                    UnregisterPowerManagement();
                }
                return;
            }

            Approvals approvals = ApprovalsMngr.Instance.CurrentApprovals();
            // For example 3 approvals with 3 install-now means none wait for the schedule, so no
            // wake-up is armed.
            if (approvals.InstallCount() == approvals.InstallNowCount())
            {
                // this means all approvals are immediate
                _logger.Trace("Only immediate approvals. Not registering for system wakeup");
                return;
            }


            // A wake-up is armed only if none exists and both install scheduling and power
            // management are on.
            if (!_systemWakeUp.IsWakeUp && _installEnabled && _powerManagementEnabled)
            {
                RegisterPowerManagement();
            }
        }

        private void OnPatchDeclined(object sender)
        {
            _logger.Trace("One more more patch(s) has been declined");
            // Uses the non-real-time scan and leaves the published detection time unchanged,
            // unlike the real-time variant.
            UpdateAssetAndPatchService("patch declined");
        }

        private void OnInstallImmediate(object sender)
        {
            _logger.Trace("Received immediate install request");

            bool installImmediate = true;
            // Reuses the known install time and marks the request immediate, which bypasses the
            // busy check in OnInstall.
            OnInstall(_nextInstallEventUtc, installImmediate);
        }


        private void OnStartingInstall(object sender, int installCount)
        {
            _logger.TraceFormat("Install has started. InstallCount[{0}]", installCount);
            // The same popup requirement as OnNotification applies; when unmet, the start of the
            // install is not announced.
            if (!_notificationController.CanShowUpdatesPopup(_showAdminPopup, _showUserPopup))
            {
                _logger.Trace("Not showing notification. Requirement to show notification is not met");
                return;
            }

            _notificationController.ShowUpdatesPopup(installCount, DateTime.Now, true, _showAdminPopup, _showUserPopup);
        }

        private void OnInstallFinished()
        {
            _logger.Trace("Install has finished");
            // The flag is reset after registering the reboot so the next finished install does not
            // register it again.
            if (InstallMngr.Instance.RebootRequired)
            {
                _logger.Trace("Reboot is needed");
                PatchManager.Instance.RegisterReboot();
                InstallMngr.Instance.RebootRequired = false;
            }
            else
            {
                _logger.Trace("Reboot isn't needed");
            }
            // Cleared before the scans below so they report the agent as no longer installing.
            PatchManager.Instance.InstallingUpdates = false;

            PatchManager.Instance.InstallErrosToDtoFormat();

            UpdateAssetAndPatchServiceRealTime("install finished");

            // Re-arms the notification and the wake-up for the next install time; without a known
            // time neither is registered.
            if (_installEnabled)
            {
                if (_showAdminPopup || _showUserPopup)
                {
                    if (_nextInstallEventUtc.HasValue)
                    {
                        RegisterNotifications();
                    }
                }
                if (_powerManagementEnabled)
                {
                    // A leftover wake-up is cancelled before registering the new one, so only one
                    // stays armed.
                    if (_systemWakeUp.IsWakeUp)
                    {
                        UnregisterPowerManagement();
                    }
                    if (_nextInstallEventUtc.HasValue)
                    {
                        RegisterPowerManagement();
                    }
                }
            }

        }

        private void OnNotificationResponse(PopupController.PopupController.UpdatesPopupUserResponse response)
        {
            _logger.TraceFormat("Received notification response [{0}]", response.ToString());

            // Apply now goes through OnInstall, so the probe-cache check still applies; apply
            // later queues another notification after the interval.
            if (response == PopupController.PopupController.UpdatesPopupUserResponse.ApplyNow)
            {
                OnInstall(_nextInstallEventUtc);
            }
            else if (response == PopupController.PopupController.UpdatesPopupUserResponse.ApplyLater)
            {
                RegisterIntervalNotification();
            }
            else
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("Received unknown notification user response [{0}]",response.ToString());
            }
        }

        private void OnNoCacheTimer(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread without the controller lock; disabling the timer first
            // keeps it from counting as pending.
            _noCacheTimer.Enabled = false;
            _logger.TraceFormat("Cache timeout wait of [{0}] mins is over", _cacheTimeoutInMins);

            // Same busy rule as OnInstall: a non-immediate launch is skipped while an install is
            // running.
            if (InstallMngr.Instance.IsBusy && !_cacheTimeoutInstallImmediate)
            {
                if (_logger.IsWarnEnabled) _logger.Warn("Install is already in progress");
                return;
            }

            // Launches without checking the cache again; this is the timeout path that the
            // profile's cache-timeout setting allows.
            InstallMngr.Instance.LaunchInstallThread(_cacheTimeoutInstallImmediate);
            PatchManager.Instance.InstallingUpdates = true;
        }


        private void RegisterDetectionSchedule()
        {
            // The install time field is passed by ref so the scheduler call can fill in the next
            // occurrence of the named task.
            if (QSchedulerUtil.AddPatchTask2QSchedule("PatchDetection", _detectionSchedule, ref _nextDetectionEventUtc))
            {
                _logger.TraceFormat("Detection event will be triggered on [{1}]", _detectionSchedule,
                    _nextDetectionEventUtc.HasValue ? _nextDetectionEventUtc.Value.ToLocalTime().ToString(CultureInfo.InvariantCulture):"");
                return;
            }

            if (_logger.IsErrorEnabled) _logger.ErrorFormat("RegisterDetectionSchedule => Failed to register detection schedule [{0}]", _detectionSchedule);
            // Nulled on failure so no stale detection time is published.
            _nextDetectionEventUtc = null;
        }



        private void RegisterInstallSchedule()
        {
            // Same pattern as detection; on success _nextInstallEventUtc holds the next install
            // occurrence used by notifications and wake-up.
            if (QSchedulerUtil.AddPatchTask2QSchedule("PatchInstall", _installSchedule, ref _nextInstallEventUtc))
            {
                _logger.TraceFormat("Install event will be triggered on [{1}]", _installSchedule,
                    _nextInstallEventUtc.HasValue ? _nextInstallEventUtc.Value.ToLocalTime().ToString(CultureInfo.InvariantCulture):"");
                return;
            }

            if(_logger.IsErrorEnabled) _logger.ErrorFormat("RegisterInstallSchedule => Failed to register install schedule [{0}]", _installSchedule);
            // A null install time also blocks RegisterNotifications and RegisterPowerManagement.
            _nextInstallEventUtc = null;
        }

        private void RegisterNotifications()
        {
            // A lead time of zero turns notifications off entirely.
            if (_showNotificationTimeInMins == 0)
            {
                return;
            }

            if (!_nextInstallEventUtc.HasValue)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("RegisterNotifications => NextInstallEventUtc is null");
                return;
            }

            // For example 90 minutes gives 1 hour 30 minutes; with an install at 14:00 the
            // notification is set for 12:30.
            int hours = _showNotificationTimeInMins / 60;
            int mins = _showNotificationTimeInMins % 60;
            TimeSpan ts = new TimeSpan(hours, mins, 0);
            DateTime notificationSchedule = _nextInstallEventUtc.Value.Subtract(ts);
            // If that point has already passed, the interval notification is tried instead so a
            // reminder can still appear before the install.
            if (notificationSchedule.ToLocalTime() >= DateTime.Now)
            {
                RegisterNotificationsHelper(notificationSchedule);
                return;
            }

            RegisterIntervalNotification();
            
        }

        private void RegisterIntervalNotification()
        {
            // Either value at zero stops interval notifications; popups must also be enabled for
            // at least one audience.
            if (_showNotificationTimeInMins == 0 || _showNotificationIntervalInMins == 0)
            {
                return;
            }

            if (!_showAdminPopup && !_showUserPopup)
            {
                return;
            }

            if (!_nextInstallEventUtc.HasValue)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("RegisterIntervalNotification => NextInstallEventUtc is null");
                return;
            }

            DateTime installDateLocal = _nextInstallEventUtc.Value.ToLocalTime();
            // For example with a 30 minute interval at 10:00, the next reminder is 10:30; an
            // install at 10:20 gets none, an install at 10:45 gets one.
            DateTime nextNotificationDate = DateTime.Now.ToLocalTime().AddMinutes(_showNotificationIntervalInMins);
            if (nextNotificationDate >= installDateLocal)
            {
                return;
            }

            TimeSpan diff = installDateLocal.Subtract(nextNotificationDate);
            TimeSpan min = new TimeSpan(0,1,0);
            // Requires at least a one-minute gap before the install so a reminder does not land
            // right on top of it.
            if (diff >= min)
            {
                RegisterNotificationsHelper(nextNotificationDate);
            }
        }


        private void RegisterNotificationsHelper(DateTime notificationSchedule)
        {
            // Converts to UTC before scheduling, since callers pass either the UTC-based lead time
            // or a local interval time.
            if (QSchedulerUtil.AddPatchSimpleTask2QSchedule("PatchNotification", notificationSchedule.ToUniversalTime()))
            {
                _logger.TraceFormat("Notification event will be triggered on [{0}]", 
                    notificationSchedule.ToLocalTime().ToString(CultureInfo.InvariantCulture));
                return;
            }

            if (_logger.IsErrorEnabled) _logger.ErrorFormat("RegisterNotificationsHelper => Failed to register notification schedule [{0}]",
                notificationSchedule.ToLocalTime().ToString(CultureInfo.InvariantCulture));
        }

        private void RegisterPowerManagement()
        {
            // Needs a known install time and at least one approval; otherwise there is nothing to
            // wake the system for.
            if (!_nextInstallEventUtc.HasValue)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("RegisterPowerManagement => NextInstallEventUtc is null");
                return;
            }

            if (ApprovalsMngr.Instance.CurrentInstallCount <= 0)
            {
                _logger.Trace("There are no approved patches. Not registering for system wake up");
                return;
            }

            _logger.Trace("Registering for power management");
            // Wakes 5 minutes before the install; an install at 02:00 gives a wake-up at 01:55.
            TimeSpan ts = new TimeSpan(0, 5, 0);
            DateTime wakeupTime = _nextInstallEventUtc.Value.Subtract(ts);

            // Cancels any armed wake-up first so re-registration replaces it instead of adding a
            // second.
            if (_systemWakeUp.IsWakeUp)
            {
                UnregisterPowerManagement();
            }

            // A wake time already past is not armed, which can leave no wake-up after the cancel
            // above.
            if (wakeupTime.ToLocalTime() > DateTime.Now)
            {                
                _systemWakeUp.WakeUp(wakeupTime.ToLocalTime());
            }

        }

        private void UnregisterDetectionSchedule()
        {
            // Cleared before the removal attempt, so the time is gone even when removal fails.
            _nextDetectionEventUtc = null;
            if (QSchedulerUtil.RemovePatchTaskFromQSchedule("PatchDetection"))
            {
                _logger.Trace("Unregistered detection schedule");
                return;
            }

            if (_logger.IsErrorEnabled) _logger.Error("UnregisterDetectionSchedule => Failed to unregister detection schedule");

        }

        private void UnregisterInstallSchedule()
        {
            // Clearing here is what makes RegisterNotifications and RegisterPowerManagement refuse
            // to run until the install schedule is registered again.
            _nextInstallEventUtc = null;
            if (QSchedulerUtil.RemovePatchTaskFromQSchedule("PatchInstall"))
            {
                _logger.Trace("Unregistered install schedule");
                return;
            }

            if ( _logger.IsErrorEnabled) _logger.Error("UnregisterInstallSchedule => Failed to unregister install schedule");
        }

        private void UnregisterNotifications()
        {
            // Removing a notification task that does not exist is reported through the error log.
            if (QSchedulerUtil.RemovePatchTaskFromQSchedule("PatchNotification"))
            {
                _logger.Trace("Unregistered notification schedule");
                return;
            }

            if (_logger.IsErrorEnabled) _logger.Error("UnregisterNotifications => Failed to unregister notifications schedule");
        }

        private void UnregisterPowerManagement()
        {
            _logger.Trace("Unregistered power management");
            // Cancels only when a wake-up is armed; the trace is written either way.
            if (_systemWakeUp.IsWakeUp)
            {
                _systemWakeUp.CancelWakeUp();
            }
        }

        private void UpdateAssetAndPatchService(string caller)
        {

            _logger.TraceFormat("Triggered patch asset scan ({0})", caller);
            try
            {
                // Non-real-time query; any exception is swallowed so the patch service scan below
                // still runs.
                WindowsUpdate.Instance.Updates(WindowsUpdateClient.Agent, false);
            }
            catch (Exception){}
            UpdatePatchService(caller);

           
        }

        private void UpdateAssetAndPatchServiceRealTime(string caller)
        {
            // Publishes the detection time first, then runs the real-time query; a failing query
            // is ignored so the patch service scan still runs.
            PatchManager.Instance.SetNextDetectionEvent(_nextDetectionEventUtc.HasValue ? _nextDetectionEventUtc.Value.ToLocalTime():(DateTime?)null, true);           
                _logger.TraceFormat("Triggered patch asset scan ({0})", caller);
                try
                {
                    WindowsUpdate.Instance.Updates(WindowsUpdateClient.Agent, true);
                }
                catch (Exception)
                {
                }
            
            UpdatePatchService(caller);
        }



        /// <summary>
        /// Every five seconds until cancelled, forces the listed Windows Update registry values
        /// under HKEY_LOCAL_MACHINE to 1 and logs the write as disabling automatic updates.
        /// </summary>
        private void WuaTemperProofing(CancellationToken ct) 
        {
            _logger.Trace("Started wua temperproofing");
            int iterations = 0;
            bool immediate = true;
            // Index-paired with the value names below; the second and third entries share a path
            // and differ only in value name.
            string[] keyPaths = { 

                                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update",
                                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", 
                                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU"
                                  
                                  
                                };
                string[] keys = {  
                                    "AUOptions", 
                                    "AUOptions",
                                    "NoAutoUpdate"
                                    
                                };

            
            
            while (true)
            {
                if (ct.IsCancellationRequested)
                {
                    _logger.Trace("Stopped wua temperproofing");
                    return;
                }

                // Setting the counter to 5 on the first pass makes the first check happen
                // immediately instead of after five seconds.
                if (immediate)
                {
                    immediate = false;
                    iterations = 5;
                }
                else
                {
                    // One-second steps keep cancellation responsive while a check runs about every
                    // fifth pass.
                    System.Threading.Thread.Sleep(1000);
                    iterations++;
                }

                if (iterations >= 5)
                {
                    iterations = 0;
                    for (int i = 0; i < keyPaths.Length; i++)
                    {
                        string key = keyPaths[i]+"\\"+ keys[i];
                        // -1 marks a value that could not be read; a null read keeps it, so a
                        // missing value gets written as 1.
                        int value = -1;
                        string wuaValueS = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, keyPaths[i], keys[i]);
                        if (wuaValueS != null)
                        {
                            try
                            {
                               value = Convert.ToInt32(wuaValueS);
                                
                            }
                            catch (Exception ex)
                            {

                                if (_logger.IsErrorEnabled) _logger.ErrorFormat("WuaTemperProofing => Failed to convert key value [{0}] for {1} \n{2}", wuaValueS, key, ex);
                                // An unparseable value is logged and left as it is rather than
                                // overwritten.
                                continue;
                            }
                        }

                        // Only values other than 1 are rewritten, so a value already at 1 causes
                        // no write.
                        if (value != 1)
                        {
                            if (RegistryUtil.SetRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, keyPaths[i],
                                   keys[i], 1))
                            {
                                _logger.TraceFormat("Disabled automatic updates. {0}[1]", key);
                               
                            }
                            else
                            {
                                   
                                   if (_logger.IsErrorEnabled) _logger.ErrorFormat("WuaTemperProofing => Failed to set value for {0}", key);
                               
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Returns true only when a probe cache exists; otherwise it refuses, or arms the wait
        /// timer, and returns false.
        /// </summary>
        private bool CanTriggerInstall(bool installImmediate)
        {
            IUpdateService proxy = CacheMonitor.Instance.GetCache();
            if (proxy != null)
            {
                _logger.Trace("Yes install can be triggered. Probe cache is present");
                return true;
            }

            // Without the cache-timeout setting there is no fallback, so the install is refused.
            if (!_probeCacheTimeoutEnabled)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Cannot trigger install. There is no probe cache");
                    _logger.Error("Profile does not allow to download patches from Microsoft");
                }
                return false;
            }

            // Stored even when the timer is already running, so the latest request decides the
            // mode used when it fires.
            _cacheTimeoutInstallImmediate = installImmediate;

            // A running timer is not restarted, so the deadline stays the one set by the first
            // deferral.
            if (_noCacheTimer.Enabled)
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.Warn("Cannot trigger install. There is no probe cache");
                    _logger.WarnFormat("Already started timer to wait [{0}] mins for probe cache to come online. ImmediateAction[{1}]",
                        _cacheTimeoutInMins, _cacheTimeoutInstallImmediate);
                }
            }
            else
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.Warn("Cannot trigger install. There is no probe cache");
                    _logger.WarnFormat("Started timer to wait [{0}] mins for probe cache to come online. ImmediateAction[{1}]",
                        _cacheTimeoutInMins, _cacheTimeoutInstallImmediate);
                }

                // SetCacheTimer
                _noCacheTimer.Interval = _cacheTimeoutInMins*60*1000;
                // For example 15 minutes gives 15*60*1000 = 900000 ms; the timer fires once and
                // OnNoCacheTimer launches the install.
                _noCacheTimer.Enabled = true;

            }

            // False in both deferral cases; the install then starts from OnNoCacheTimer or from
            // CacheSourceChanged, whichever comes first.
            return false;
        }
    }
}
