/*
 * Holds one process-wide set of patch-management state and turns server profiles, scheduler
 * triggers and messaging events into calls on a controller built over a persisted Profile. The
 * constructor creates the Profile and a Controller over it, hooks refresh and cache-source events,
 * and starts a one-shot timer whose handler enables the controller if the saved profile already
 * has patch management on. ApplyProfile validates a received T_Config array under a lock, then
 * either disables patch management or copies the settings into the profile, saves it and notifies
 * or enables the controller. Scheduler actions are routed by exact string match to the concrete
 * Controller. Other members expose flags and event times shared with callers, summarise failed
 * installs from the current approvals, and keep a pending-reboot timestamp in the saved profile so
 * it can be checked against boot time at the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Timers;

using log4net;
using log4net.Layout;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Utilities;
using dradaria.agent.framework.xmpp;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.Reboot;

namespace PatchManager
{
    public class PatchManager
    {
        #region private members
        /// <summary>
        /// Action names that OnQuartzTrigger matches with an ordinal, case-sensitive comparison;
        /// any other string, including a differently cased one, is logged as unknown and ignored.
        /// </summary>
        public const string PatchDetection = "PatchDetection";
        public const string PatchInstall = "PatchInstall";
        public const string PatchNotification = "PatchNotification";

        /// <summary>
        /// Created lazily on the first read of Instance; every member then shares this single
        /// object and its fields.
        /// </summary>
        private static PatchManager _instance = null;

        /// <summary>
        /// Persisted through Save. It is written by EnableProfile, DisableProfile,
        /// OnCacheSourceChanged and the reboot bookkeeping, and read by the public accessors and
        /// both DumpProfile overloads.
        /// </summary>
        private readonly Profile _profile;
        /// <summary>
        /// Always a Controller built over _profile in the constructor; OnQuartzTrigger relies on
        /// this when it downcasts to reach methods that IController does not expose.
        /// </summary>
        private readonly IController _ncController;
        private readonly AgentLog _logger;
        /// <summary>
        /// Only ApplyProfile takes this lock, so two profile updates cannot interleave; the other
        /// members do not synchronise on it.
        /// </summary>
        private readonly object _lock;

        /// <summary>
        /// If true immediate detection scan is performed. Used after installing a patch (Detection / Cache Refresh will be maintained) (Trigger: Patch Service)
        /// </summary>
        private bool _scanNow;

        /// <summary>
        /// Used to trigger a real detection scan after a Detection/CacheRefresh in required mode (Trigger: Quartz Scheduler)
        /// </summary>
        private bool _doRealPatchScan;

        /// <summary>
        /// True when real patch scan triggered so we change UI message
        /// </summary>
        private bool _installingUpdates;

        /// <summary>
        /// Next detection event time when Patch Management engine triggers detection.
        /// This gives the Application Monitor a chance to display this time in dravovikASMApp UI.
        /// </summary>
        private DateTime? _nextDetectionEvent;

        /// <summary>
        /// Next asset detection event time.
        /// This is set when we get AssetScanComplete event from Patch Service.
        /// </summary>
        private DateTime? _nextAssetDetectionEvent;

        /// <summary>
        /// Only used for redisplaying a previous installation schedule time that has
        /// elapsed but actually did complete. If the previous installation scheduled time has
        /// already elapsed, in combination with the next Cache Refresh (set at system startup), we'd
        /// always consider the machine out of date and error, hence by maintaining and redisplaying the
        /// previous time we eliminate the need to fail more than once.
        /// </summary>
        private DateTime? _nextInstallEvent;

        /// <summary>
        /// Delayed initialization timer
        /// Ensures that delayed initialization is serialized with the rest of the messages
        /// </summary>
        private readonly Timer _delayedInitTimer;

        /// <summary>
        /// Set by InstallErrosToDtoFormat to the number of failed-install metrics; callers may also
        /// overwrite it through InstallErrorCount.
        /// </summary>
        private int _installErrorCount;
        /// <summary>
        /// Holds the merged per-patch failure records built by InstallErrosToDtoFormat; it starts
        /// as an empty string.
        /// </summary>
        private string _installErrorDetails;
        #endregion

        #region public accessors
        public static PatchManager Instance
        {
            // The first caller constructs the manager, which also starts the delayed-init timer;
            // later calls return the same object.
            get { return _instance ?? (_instance = new PatchManager()); }
        }

        /// <summary>
        /// Apply profile received on CN_PROFILE_UPDATE message
        /// </summary>
        /// <param name="profile">New patch profile</param>
        public void ApplyProfile(T_Config[] profile)
        {
            lock (_lock)
            {
                // A null or empty array, or a first element without complexValues, is rejected
                // before anything in _profile changes.
                if (!IsValidProfile(profile))
                {
                    if (_logger.IsErrorEnabled) _logger.Error("ApplyProfile => Invalid patch profile received");
                    return;
                }

                // A profile whose patchenabled entry is missing, empty or not "true" counts as
                // disabled. DisableProfile runs only if management is currently on, so repeated
                // disabled profiles neither re-save nor stop the controller again.
                if (!IsPatchEnabled(profile))
                {
                    if (_profile.PatchManagementEnabled) DisableProfile();
                    return;
                }

                // The dump runs before EnableProfile so its [Changed] markers compare the received
                // values with those _profile still holds from before this update.
                DumpProfile(profile);
                EnableProfile(profile);
            }
        }

        /// <summary>
        /// Invoked by PatchManagerQuartzJob scheduler
        /// </summary>
        /// <param name="action">Descriptive action (PatchDetection / PatchInstall / PatchNotification)</param>
        /// <param name="nextEventUtc">Next event time in UTC</param>
        public void OnQuartzTrigger(string action, DateTime? nextEventUtc)
        {
            // Scheduled actions that fire while the controller is disabled are dropped with a
            // warning and are not queued for later.
            if (!_ncController.IsEnabled())
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("Action [{0}]. But control is disabled", action);
                return;
            }

            // OnDetection, OnInstall and OnNotification are members of the concrete Controller, so
            // the interface field must be downcast; the cast result is checked rather than
            // assumed.
            var controller = _ncController as Controller;
            if (null == controller)
            {
                if (_logger.IsErrorEnabled) _logger.Error("OnQuartzTrigger => Cast to DravoVikController failed");
                return;
            }

            // nextEventUtc is passed through unchanged. An install started by the scheduler always
            // passes false as the second argument to OnInstall.
            if (0 == String.CompareOrdinal(action, PatchDetection)) controller.OnDetection(nextEventUtc);
            else if (0 == String.CompareOrdinal(action, PatchInstall)) controller.OnInstall(nextEventUtc, false);
            else if (0 == String.CompareOrdinal(action, PatchNotification)) controller.OnNotification(nextEventUtc);
            else
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("Received unknown action [{0}]", action);
            }
        }

        /// <summary>
        /// Invoked by MessageController via xmpp framework to trigger refresh-patch-approvals message
        /// </summary>
        public void OnRefreshPatchApprovals()
        {
            // Forwards the refresh-patch-approvals event from HttpBindClient, subscribed in the
            // constructor, straight to the controller.
            _ncController.RefreshApprovals();
        }

        /// <summary>
        /// Invoked by MessageController via xmpp framework to trigger refresh-patch-this message
        /// </summary>
        public void OnRefreshPatchThis()
        {
            // Forwards the refresh-patch-this event from HttpBindClient, subscribed in the
            // constructor, straight to the controller.
            _ncController.RefreshPatchThis();
        }

        public bool IsPatchManagementEnabled
        {
            get { return _profile.PatchManagementEnabled; }
        }

        public bool IsProbeCacheTimeoutEnabled
        {
            get { return _profile.ProbeCacheTimeoutEnabled; }
        }

        public bool IsThirdPartyPatchManagementEnabled
        {
            get { return _profile.ThirdPartyPatchManagementEnabled; }
        }

        public bool IsInstallScheduleEnabled
        {
            get { return _profile.InstallScheduleEnabled; }
        }

        /// <summary>
        /// LaunchPatchServiceScan sets this flag; nothing in this class clears it, so another scan
        /// can only start after a consumer resets it to false.
        /// </summary>
        public bool PatchServiceScanNow
        {
            get { return _scanNow; }
            set { _scanNow = value; }
        }

        /// <summary>
        /// Caller (UIController) attempts to launch patch service scan. Methods returns true if scan is initiated
        /// </summary>
        public bool LaunchPatchServiceScan()
        {
            // While an earlier request is still flagged, the call returns false, so repeated
            // requests collapse into a single pending scan.
            if (PatchServiceScanNow) return false;
            PatchServiceScanNow = true;
            return true;
        }

        /// <summary>
        /// Read live from CacheMonitor rather than from _profile.DownloadSource, which is saved
        /// only when a change event arrives while management is enabled.
        /// </summary>
        public string DownloadSource
        {
            get { return CacheMonitor.Instance.CacheSource; }
        }

        public bool DoRealPatchScan
        {
            get { return _doRealPatchScan; }
            set { _doRealPatchScan = value; }
        }

        /// <summary>
        /// Stores the time every call. When setFlag is true (the default) and the time is non-null,
        /// it also sets DoRealPatchScan. A null time or setFlag false leaves the flag as it was, so
        /// this method never clears it.
        /// </summary>
        public void SetNextDetectionEvent(DateTime? nextDetectionEvent, bool setFlag = true)
        {
            _nextDetectionEvent = nextDetectionEvent;

            if (!setFlag) return;

            if (_nextDetectionEvent.HasValue)
            {
                DoRealPatchScan = true;
                _logger.TraceFormat("DoRealPatchScan [{0}]", DoRealPatchScan);
            }
        }

        public DateTime? NextDetectionEvent
        {
            get { return _nextDetectionEvent; }
        }

        public DateTime? NextAssetDetectionEvent
        {
            get { return _nextAssetDetectionEvent; }
            set
            {
                var nextAssetDetectionEvent = value;
                // Traces every assignment before the duplicate check, printing local time in
                // invariant culture, or an empty string for null.
                _logger.TraceFormat("Next asset scan will be triggered on [{0}]", nextAssetDetectionEvent.HasValue ? nextAssetDetectionEvent.Value.ToLocalTime().ToString(CultureInfo.InvariantCulture) : "");

                // Unchanged values are ignored: both null, or equal times. Setting the same time
                // twice therefore logs twice but stores and notifies once.
                if (!nextAssetDetectionEvent.HasValue && !_nextAssetDetectionEvent.HasValue) return;
                if (nextAssetDetectionEvent.HasValue && _nextAssetDetectionEvent.HasValue)
                {
                    // DateTime.Compare compares ticks only, so two values with the same ticks but
                    // different Kind count as equal.
                    if (0 == DateTime.Compare(nextAssetDetectionEvent.Value, _nextAssetDetectionEvent.Value)) return;
                }

                _nextAssetDetectionEvent = nextAssetDetectionEvent;
                // The patch service is told about a new asset scan time only while patch
                // management is disabled.
                if (!IsPatchManagementEnabled) _ncController.UpdatePatchService("Next asset scan time changed");
            }
        }

        public DateTime? NextInstallEvent
        {
            get { return _nextInstallEvent; }
            set { _nextInstallEvent = value; }
        }

        public int InstallErrorCount
        {
            get { return _installErrorCount; }
            set { _installErrorCount = value; }
        }

        public string InstallErrorDetails
        {
            get { return _installErrorDetails; }
            set { _installErrorDetails = value; }
        }

        public bool InstallingUpdates
        {
            get { return _installingUpdates; }
            set { _installingUpdates = value; }
        }

        /// <summary>
        /// Leaves the previous count and details untouched when there are no current approvals, no
        /// failed list, or an empty list; otherwise it replaces both.
        /// </summary>
        internal void InstallErrosToDtoFormat()
        {
            var curApprovals = ApprovalsMngr.Instance.CurrentApprovals();
            if (null == curApprovals) return;

            var list = curApprovals.InstallFailedList();
            if (list == null) return;

            if (list.Count == 0) return;

            // Entries are numbered from 1 in list order for the logged summary.
            int nErrorCnt = 0;
            string strThis = string.Format("Following patches failed to install");
            List<string> errors = new List<string>();
            foreach (Metric m in list)
            {
                nErrorCnt++;
                // With two failures the text becomes "Following patches failed to install", then
                // "\n(1) Title[A] Error[x]" and "\n(2) Title[B] Error[y]".
                strThis = string.Format("{0}\n({1}) Title[{2}] Error[{3}]", strThis, nErrorCnt, m.Title, m.Error);

                // Each record has eight fields: guid, title and error, then placeholders. Fields
                // four and seven are MergeStrings of one empty string passed through
                // ReplaceNullWithHyphen, which turns a null or empty result into a merged hyphen.
                List<string> e = new List<string>();
                e.Add(m.Guid);
                e.Add(m.Title);
                e.Add(m.Error);
                e.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(new string[] { "" })));
                e.Add("");
                e.Add("");
                e.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(new string[] { "" })));
                e.Add("");

                // Each record is merged on its own here, and all records are merged again below,
                // so the details are nested merged strings.
                errors.Add(StringUtilities.MergeStrings(e.ToArray()));
            }
            if (_logger.IsErrorEnabled) _logger.Error(strThis);
            // The count comes from the list and matches the last nErrorCnt.
            _installErrorCount = list.Count;
            _installErrorDetails = StringUtilities.MergeStrings(errors.ToArray());
        }

        /// <summary>
        /// The two branches differ. When reboots are allowed, SetReboot is called inside a try that
        /// logs failures. Otherwise SetPendingReboot is called with no try. Both store the current
        /// UTC ticks and save, so ReadPendingReboots can compare them with boot time at the next
        /// start.
        /// </summary>
        internal void RegisterReboot()
        {
            if (ApplianceConfig.Instance.AllowReboot)
            {
                try
                {
                    RebootManager.Instance.SetReboot(new RebootData(RebootDataType.WINDOWS_UPDATE, RebootDataAction.NONE));
                    var now = DateTime.UtcNow;
                    // Stored as raw UTC ticks; ReadPendingReboots rebuilds the DateTime with
                    // DateTimeKind.Utc from this number.
                    _profile.PendingReboot = now.Ticks;
                    _profile.Save();
                    _logger.Trace("Registered reboot");
                }
                catch (Exception e)
                {
                    if (this._logger.IsErrorEnabled) this._logger.ErrorFormat("RegisterReboot => Failed to register reboot. {0}", e);
                }
            }
            else
            {
                _logger.Trace("Automatic reboot is not allowed by ApplianceConfig. Registered pending reboot");
                RebootManager.Instance.SetPendingReboot(new RebootData(RebootDataType.WINDOWS_UPDATE, RebootDataAction.NONE));
                var now = DateTime.UtcNow;
                _profile.PendingReboot = now.Ticks;
                _profile.Save();
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// The logger is created first because later steps trace. The profile is created before the
        /// controller because the controller receives it. CacheMonitor is seeded from the saved
        /// DownloadSource before OnCacheSourceChanged is attached, so that handler is not attached
        /// during the seeding assignment.
        /// </summary>
        private PatchManager()
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof (PatchManager)), null, null);
            _logger.SetRegularLayout(new PatternLayout("[%thread] %d %-5p %m%n"));
            _logger.SetTraceLayout(new PatternLayout("[%thread] %d <<*>> %m%n"));
            _logger.Trace("<---------------------------- PatchManager Started ------------------------->");

            _scanNow = false;
            _doRealPatchScan = false;
            _nextDetectionEvent = null;
            _nextAssetDetectionEvent = null;
            _nextInstallEvent = null;

            _installErrorCount = 0;
            _installErrorDetails = string.Empty;
            _installingUpdates = false;

            _profile = new Profile();
            _ncController = new Controller(_profile);
            _lock = new object();

            // Support for refresh-patch-approvals / refresh-patch-this / cache-source-changed messages
            HttpBindClient.Instance.RefreshPatchApprovals += OnRefreshPatchApprovals;
            HttpBindClient.Instance.RefreshPatchThis += OnRefreshPatchThis;
            CacheMonitor.Instance.CacheSource = _profile.DownloadSource;
            CacheMonitor.Instance.CacheSourceChanged += OnCacheSourceChanged;

            // AutoReset false makes this 1 ms timer fire once. Instance returns before
            // OnDelayedInit runs, so the constructor itself never calls into the controller.
            _delayedInitTimer = new Timer(1.0);
            _delayedInitTimer.AutoReset = false;
            _delayedInitTimer.Elapsed += OnDelayedInit;
            _delayedInitTimer.Enabled = true;
        }

        /// <summary>
        /// Does nothing when the saved profile has patch management off; ApplyProfile then enables
        /// it when a profile arrives. Otherwise it rebuilds the install-error summary, reconciles
        /// any pending reboot and logs the profile before starting the controller.
        /// </summary>
        private void OnDelayedInit(object sender, ElapsedEventArgs e)
        {
            _delayedInitTimer.Enabled = false;
            if (_profile.PatchManagementEnabled)
            {
                InstallErrosToDtoFormat();

                // Pending reboots are reconciled before the controller is enabled, so a stale
                // record is cleared, or re-registered with the current time, first.
                ReadPendingReboots();
                DumpProfile();

                var cacheSource = CacheMonitor.Instance.CacheSource;
                _ncController.Enable();
            }
        }

        /// <summary>
        /// Events arriving while management is disabled are logged and do not touch the profile.
        /// Otherwise a null source is stored as an empty string and saved. The patch service is
        /// updated before the controller receives the original value, which may be null.
        /// </summary>
        private void OnCacheSourceChanged(object sender, string cacheSource)
        {
            if (!IsPatchManagementEnabled)
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("Receiving cache source changed messages even when patch management is disabled. CacheSource[{0}]", cacheSource ?? "Null");
                return;
            }

            _logger.TraceFormat("CacheSource[{0}]", cacheSource ?? "Null");

            _profile.DownloadSource = cacheSource ?? string.Empty;
            _profile.Save();
            _ncController.UpdatePatchService("cache source changed");
            _ncController.CacheSourceChanged(cacheSource);
        }

        /// <summary>
        /// Walks complexValues and matches keys case-insensitively by lowering them. Unknown keys
        /// are ignored, and only values[0] is read. Flags and numbers fall back to the current
        /// profile value on empty input, and numbers also on unparsable input. Schedule strings are
        /// stored verbatim. After one Save, a running controller is told the profile changed, and a
        /// stopped one is enabled.
        /// </summary>
        private void EnableProfile(T_Config[] profile)
        {
            _logger.GlobalTrace("Patch Management is being enabled.");
            T_Config[] configOptions = profile[0].complexValues;
            foreach (T_Config config in configOptions)
            {
                switch (config.key1.ToLower())
                {
                    case "patchenabled":
                        {
                            // patchenabled is re-read here even though IsPatchEnabled already
                            // found it true, so the stored flag follows the same GetBoolean rules.
                            _profile.PatchManagementEnabled = GetBoolean(config.values[0], _profile.PatchManagementEnabled);
                            break;
                        }
                    case "thirdpartypatchenabled":
                        {
                            _profile.ThirdPartyPatchManagementEnabled = GetBoolean(config.values[0], _profile.ThirdPartyPatchManagementEnabled);
                            break;
                        }
                    case "installnowpopupadmin":
                        {
                            _profile.ShowAdminPopup = GetBoolean(config.values[0], _profile.ShowAdminPopup);
                            break;
                        }
                    case "installnowpopupnonadmin":
                        {
                            _profile.ShowUserPopup = GetBoolean(config.values[0], _profile.ShowUserPopup);
                            break;
                        }
                    case "popupwarningtimebeforeinstall":
                        {
                            _profile.ShowPopupTimeInMins = GetNumeric(config.values[0], _profile.ShowPopupTimeInMins);
                            break;
                        }
                    case "popupwarninginterval":
                        {
                            _profile.ShowPopupIntervalInMins = GetNumeric(config.values[0], _profile.ShowPopupIntervalInMins);
                            break;
                        }
                    case "probecachetimeoutusewuaenabled":
                        {
                            _profile.ProbeCacheTimeoutEnabled = GetBoolean(config.values[0], _profile.ProbeCacheTimeoutEnabled);
                            break;
                        }
                    case "probecachetimeoutusewua":
                        {
                            _profile.ProbeCacheTimeoutInMins = GetNumeric(config.values[0], _profile.ProbeCacheTimeoutInMins);
                            break;
                        }
                    case "enablepowermanagement":
                        {
                            _profile.PowerManagementEnabled = GetBoolean(config.values[0], _profile.PowerManagementEnabled);
                            break;
                        }
                    case "enablescheduledpatchinstallation":
                        {
                            _profile.InstallScheduleEnabled = GetBoolean(config.values[0], _profile.InstallScheduleEnabled);
                            break;
                        }
                    case "scheduledinstalltime":
                        {
                            // Schedule strings are copied as received, with no parsing or
                            // validation, and are interpreted by whatever reads _profile.
                            _profile.InstallSchedule = config.values[0];
                            break;
                        }
                    case "detectionfrequency":
                        {
                            _profile.DetectionSchedule = config.values[0];
                            break;
                        }
                }
            }
            // Saved once after all keys are applied, so a profile update is written as a whole.
            _profile.Save();

            // A running controller is only notified of the change; a stopped one, for example
            // after an earlier disable, is started instead.
            if (_ncController.IsEnabled())
            {
                _ncController.ProfileChanged();
            }
            else
            {
                var cacheSource = CacheMonitor.Instance.CacheSource;
                _ncController.Enable();
            }
        }

        /// <summary>
        /// Clears and saves the flag before stopping the controller, and stops it only if it is
        /// running, so calling this on an already stopped controller only re-saves.
        /// </summary>
        private void DisableProfile()
        {
            _logger.GlobalTrace("Patch Management is being disabled.");
            _profile.PatchManagementEnabled = false;
            _profile.Save();

            if (_ncController.IsEnabled())
            {
                _ncController.Disable();
            }
        }

        /// <summary>
        /// Only null or empty input keeps currentvalue. Any other text is lowered and compared with
        /// "true", so "True" gives true, while "1" or "yes" gives false.
        /// </summary>
        private bool GetBoolean(string value, bool currentvalue)
        {
            if (!String.IsNullOrEmpty(value))
            {
                value = value.ToLower();
                return (0 == string.CompareOrdinal(value,"true"));
            }
            return currentvalue;
        }

        /// <summary>
        /// Example: "15" gives 15, while "abc" or an empty string returns currentvalue unchanged.
        /// </summary>
        private int GetNumeric(string value, int currentvalue)
        {
            if (!String.IsNullOrEmpty(value))
            {
                int result;
                if (Int32.TryParse(value, out result)) return result;
                return currentvalue;
            }
            return currentvalue;
        }

        /// <summary>
        /// Only the first array element is examined; later elements are ignored here and by every
        /// method that reads the profile.
        /// </summary>
        private bool IsValidProfile(T_Config[] profile)
        {
            if (null == profile || 0 == profile.Length)
            {
                _logger.GlobalTrace("Patch Management T_Config[] was null or empty.");
                return false;
            }
            T_Config[] configOptions = profile[0].complexValues;
            if (null == configOptions || 0 == configOptions.Length)
            {
                _logger.GlobalTrace("Patch Management T_Config[0].complexValues was null or empty.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null entries are skipped with a warning. If several patchenabled entries appear, the
        /// last one wins. A missing key, or one with an empty value, yields false, because false is
        /// passed as the fallback instead of the current profile value.
        /// </summary>
        private bool IsPatchEnabled(T_Config[] profile)
        {
            var patchManagementEnabled = false;

            T_Config[] configOptions = profile[0].complexValues;
            foreach (T_Config config in configOptions)
            {
                if (null == config)
                {
                    if (_logger.IsWarnEnabled) _logger.WarnFormat("IsPatchEnabled: Key received from the server was null - continuing to next");
                    continue;
                }

                if (_logger.IsDebugEnabled) _logger.DebugFormat("IsPatchEnabled: Key received from the server are:{0}", config.key1);
                // The first value is logged only when the values array is non-empty.
                if (config.values.Length > 0 && _logger.IsDebugEnabled) _logger.DebugFormat("IsPatchEnabled: Value received from the server are:{0}", config.values[0]);

                switch (config.key1.ToLower())
                {
                    case "patchenabled":
                        patchManagementEnabled = GetBoolean(config.values[0], false);
                        break;
                    default:
                        break;
                }
            }
            return patchManagementEnabled;
        }

        /// <summary>
        /// Returns input unchanged when it has content; otherwise it returns a single merged
        /// hyphen, so a blank field still carries a visible marker.
        /// </summary>
        private string ReplaceNullWithHyphen(string input)
        {
            string hyphen = "-";
            return (!String.IsNullOrEmpty(input) ? input : StringUtilities.MergeStrings(new string[] { hyphen }));
        }

        /// <summary>
        /// Runs at delayed init. A nonzero stored time is compared with boot time: if the machine
        /// booted later, the reboot happened and the record is cleared and saved. Otherwise the
        /// reboot is registered again. For example, a record at 10:00 UTC with boot at 11:00 is
        /// cleared, and with boot at 09:00 it is re-registered. Any exception is logged and
        /// swallowed.
        /// </summary>
        private void ReadPendingReboots()
        {
            try
            {
                var systemStartupTimeUTC = SystemTicks.GetSystemStartupTime().ToUniversalTime();
                long lastPendingReboot = _profile.PendingReboot;
                // Zero means no reboot is pending; RegisterReboot sets the value and a detected
                // reboot resets it to zero.
                if (lastPendingReboot > 0)
                {
                    var lastPendingRebootUTC = new DateTime(lastPendingReboot, DateTimeKind.Utc);
                    _logger.TraceFormat("SystemStartupTimeUTC[{0}] LastPendingRebootUTC[{1}]", systemStartupTimeUTC, lastPendingRebootUTC);
                    if (systemStartupTimeUTC > lastPendingRebootUTC)
                    {
                        _logger.TraceFormat("System has rebooted. Clearing pending reboot");
                        _profile.PendingReboot = 0;
                        _profile.Save();
                    }
                    else
                    {
                        // RegisterReboot also overwrites the stored ticks with the current time,
                        // so the pending record moves forward to this start.
                        RegisterReboot();
                    }
                }
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("ReadPendingReboots => {0}", e);
            }
        }

        /// <summary>
        /// Logs the values currently held in the saved profile. It is used at delayed init, where
        /// no received profile is available to compare against.
        /// </summary>
        private void DumpProfile()
        {
            var logText = "\r\n";
            logText += "---------------------------------------- Patch Profile --------------------------------------------\r\n";
            logText += "Enable Patch Management: " + _profile.PatchManagementEnabled + "\r\n";
            logText += "Enable Third Party Patching: " + _profile.ThirdPartyPatchManagementEnabled + "\r\n";
            logText += "Show Pop-up Messages to Administrators: " + _profile.ShowAdminPopup + "\r\n";
            logText += "Show Pop-up Messages to User: " + _profile.ShowUserPopup + "\r\n";
            logText += "Show Pop-up Messages before the patch is scheduled to be installed: " + _profile.ShowPopupTimeInMins + "\r\n";
            logText += "   Repeat Pop-up Messages if dismissed every: " + _profile.ShowPopupIntervalInMins + "\r\n";
            logText += "Communicate with Windows Update if the Windows Probe is inaccessible: " + _profile.ProbeCacheTimeoutEnabled + "\r\n";
            logText += "   Wait (minutes) before communicating with Windows Update: " + _profile.ProbeCacheTimeoutInMins + "\r\n";
            logText += "Enable DravoVik Patch Management to Automatically Wake up the System: " + _profile.PowerManagementEnabled + "\r\n";
            logText += "When to Check for Patches: " + _profile.DetectionSchedule + "\r\n";
            logText += "Schedule Patch Installation: " + _profile.InstallScheduleEnabled + "\r\n";
            logText += "   Patch Install Schedule: " + _profile.InstallSchedule + "\r\n";
            logText += "-----------------------------------------------------------------------------------------------------";
            _logger.Trace(logText);
        }

        /// <summary>
        /// Logs each received value and marks it [Changed] when it differs, ignoring case, from the
        /// lowered profile value. For example, received "True" against a profile false gives
        /// "false", so it is marked; against true it is not. Received "15" against 15 is unchanged,
        /// but "015" against 15 is marked.
        /// </summary>
        private void DumpProfile(T_Config[] profile)
        {
            T_Config[] configOptions = null;
            // configOptions stays null for an empty array, which leaves every received value empty
            // below.
            if (profile.Length >= 1) configOptions = profile[0].complexValues;

            // Keys absent from the received config stay empty, so they print blank and are marked
            // [Changed] whenever the profile's value is non-empty.
            string patchEnabled = String.Empty;
            string thirdpartyPatchEnabled = String.Empty;
            string showAdminPopup = String.Empty;
            string showUserPopup = String.Empty;
            string popupWarningTime = String.Empty;
            string popupWarningInterval = String.Empty;
            string probeTimeoutEnabled = String.Empty;
            string probeTimeout = String.Empty;
            string powerManagementEnabled = String.Empty;
            string installScheduleEnabled = String.Empty;
            string installSchedule = String.Empty;
            string detectionSchedule = String.Empty;

            if (configOptions != null)
            {
                foreach (T_Config config in configOptions)
                {
                    switch (config.key1.ToLower())
                    {
                        case "patchenabled":
                            patchEnabled = config.values[0];
                            break;
                        case "thirdpartypatchenabled":
                            thirdpartyPatchEnabled = config.values[0];
                            break;
                        case "installnowpopupadmin":
                            showAdminPopup = config.values[0];
                            break;
                        case "installnowpopupnonadmin":
                            showUserPopup = config.values[0];
                            break;
                        case "popupwarningtimebeforeinstall":
                            popupWarningTime = config.values[0];
                            break;
                        case "popupwarninginterval":
                            popupWarningInterval = config.values[0];
                            break;
                        case "probecachetimeoutusewuaenabled":
                            probeTimeoutEnabled = config.values[0];
                            break;
                        case "probecachetimeoutusewua":
                            probeTimeout = config.values[0];
                            break;
                        case "enablepowermanagement":
                            powerManagementEnabled = config.values[0];
                            break;
                        case "enablescheduledpatchinstallation":
                            installScheduleEnabled = config.values[0];
                            break;
                        case "scheduledinstalltime":
                            installSchedule = config.values[0];
                            break;
                        case "detectionfrequency":
                            detectionSchedule = config.values[0];
                            break;
                    }
                }
            }

            // Bool.ToString yields "True" or "False"; lowering them makes the case-insensitive
            // comparisons below match received "true" or "false".
            var patchEnabled_new = _profile.PatchManagementEnabled.ToString().ToLower();
            var thirdpartyPatchEnabled_new = _profile.ThirdPartyPatchManagementEnabled.ToString().ToLower();
            var showAdminPopup_new = _profile.ShowAdminPopup.ToString().ToLower();
            var showUserPopup_new = _profile.ShowUserPopup.ToString().ToLower();
            var popupWarningTime_new = _profile.ShowPopupTimeInMins.ToString(CultureInfo.InvariantCulture).ToLower();
            var popupWarningInterval_new = _profile.ShowPopupIntervalInMins.ToString(CultureInfo.InvariantCulture).ToLower();
            var probeTimeoutEnabled_new = _profile.ProbeCacheTimeoutEnabled.ToString().ToLower();
            var probeTimeout_new = _profile.ProbeCacheTimeoutInMins.ToString(CultureInfo.InvariantCulture).ToLower();
            var powerManagementEnabled_new = _profile.PowerManagementEnabled.ToString().ToLower();
            var installScheduleEnabled_new = _profile.InstallScheduleEnabled.ToString().ToLower();
            var installSchedule_new = _profile.InstallSchedule.ToString(CultureInfo.InvariantCulture).ToLower();
            var detectionSchedule_new = _profile.DetectionSchedule.ToString(CultureInfo.InvariantCulture).ToLower();

            var detectedChangePatch = false;
            var detectedChangePatchthrd = false;
            var detectedChangeShowAdmin = false;
            var detectedChangeShowUser = false;
            var detectedChangeWarnTime = false;
            var detectedChangeWarnInterval = false;
            var detectedChangeProbeEnable = false;
            var detectedChangeProbeTimeout = false;
            var detectedChangePowerManage = false;
            var detectedChangeDetectionTime = false;
            var detectedChangeInstallTime = false;
            var detectedChangeInstallSchedule = false;

            // OrdinalIgnoreCase comparisons, so only the letter case is forgiven; whitespace or
            // leading zeros still count as a change.
            if (String.Compare(patchEnabled, patchEnabled_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangePatch = true;
            if (String.Compare(thirdpartyPatchEnabled, thirdpartyPatchEnabled_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangePatchthrd = true;
            if (String.Compare(showAdminPopup, showAdminPopup_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeShowAdmin = true;
            if (String.Compare(showUserPopup, showUserPopup_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeShowUser = true;
            if (String.Compare(popupWarningTime, popupWarningTime_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeWarnTime = true;
            if (String.Compare(popupWarningInterval, popupWarningInterval_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeWarnInterval = true;
            if (String.Compare(probeTimeoutEnabled, probeTimeoutEnabled_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeProbeEnable = true;
            if (String.Compare(probeTimeout, probeTimeout_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeProbeTimeout = true;
            if (String.Compare(powerManagementEnabled, powerManagementEnabled_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangePowerManage = true;
            if (String.Compare(detectionSchedule, detectionSchedule_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeDetectionTime = true;
            if (String.Compare(installScheduleEnabled, installScheduleEnabled_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeInstallSchedule = true;
            if (String.Compare(installSchedule, installSchedule_new, StringComparison.OrdinalIgnoreCase) != 0) detectedChangeInstallTime = true;

            // Prints the received strings rather than the profile values, so the log shows what
            // the server sent, with markers where it differs from the saved profile.
            var logText = "\r\n";
            logText += "--------------------------------------- Patch Profile --------------------------------------------\r\n";
            logText += "Enable Patch Management: " + patchEnabled + (detectedChangePatch ? " [Changed]" : "") + "\r\n";
            logText += "Enable Third Party Patching: " + thirdpartyPatchEnabled + (detectedChangePatchthrd ? " [Changed]" : "") + "\r\n";
            logText += "Show Pop-up Messages to Administrators: " + showAdminPopup + (detectedChangeShowAdmin ? " [Changed]" : "") + "\r\n";
            logText += "Show Pop-up Messages to User: " + showUserPopup + (detectedChangeShowUser ? " [Changed]" : "") + "\r\n";
            logText += "Show Pop-up Messages before the patch is scheduled to be installed: " + popupWarningTime + (detectedChangeWarnTime ? " [Changed]" : "") + "\r\n";
            logText += "   Repeat Pop-up Messages if dismissed every: " + popupWarningInterval + (detectedChangeWarnInterval ? " [Changed]" : "") + "\r\n";
            logText += "Communicate with Windows Update if the Windows Probe is inaccessible: " + probeTimeoutEnabled + (detectedChangeProbeEnable ? " [Changed]" : "") + "\r\n";
            logText += "   Wait (minutes) before communicating with Windows Update: " + probeTimeout + (detectedChangeProbeTimeout ? " [Changed]" : "") + "\r\n";
            logText += "Enable DravoVik Patch Management to Automatically Wake up the System: " + powerManagementEnabled + (detectedChangePowerManage ? " [Changed]" : "") + "\r\n";
            logText += "   When to Check for Patches: " + detectionSchedule + (detectedChangeDetectionTime ? " [Changed]" : "") + "\r\n";
            logText += "Schedule Patch Installation: " + installScheduleEnabled + (detectedChangeInstallSchedule ? " [Changed]" : "") + "\r\n";
            logText += "   Patch Install Schedule: " + installSchedule + (detectedChangeInstallTime ? " [Changed]" : "") + "\r\n";
            logText += "-----------------------------------------------------------------------------------------------------";
            _logger.Trace(logText);
        }
        #endregion
    }
}
