/*
 * Collects Windows Update scan results for two kinds of client and hands them out through one
 * shared, lazily created instance. Each request registers the client as waiting and takes a lock.
 * It makes sure the update service is running, then either runs a new WUA search or reuses the
 * cached result. It syncs with the other client kind and unregisters. A search starts
 * asynchronously, and the calling thread polls a flag until either the COM completion callback or
 * a timeout timer sets it. The cached result stays valid until a five-minute window timer clears
 * it, until the install monitor reports installs, or until a forced search does.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using WUApiLib;
using dradaria.agent.framework.util;


namespace dradaria.agent.framework.WindowsUpdate
{
    public partial class WindowsUpdate : IWindowsUpdate
    {
        /// <summary>
        /// Service name that ServiceUtil uses to check, start and restart the update agent.
        /// </summary>
        private const string _wuaService = "wuauserv";
        /// <summary>
        /// Minutes a search result stays cached; the constructor turns 5 into 5 * 60 * 1000 =
        /// 300,000 ms for the window timer.
        /// </summary>
        private const int MultipleQueriesTime = 5;

        private readonly AgentLog _logger;
        private readonly AssetDataSubmission _ads;
        private readonly SyncComponents _sc;
        private readonly Utilities _ut;
        private readonly ILocalUpdate _lu;
        /// <summary>
        /// One-shot search timeout. Its interval is set once in the constructor from
        /// DiscoveryConfig, so 10 minutes there gives 600,000 ms, and later config changes do not
        /// alter it.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// This field and the three after it describe the one search in flight. AsynchronousSearch
        /// resets them, and then OnSearchCompleted or OnSearchTimer writes them from other threads
        /// while the caller polls _searchOver.
        /// </summary>
        private bool _searchOver;
        private bool _timerTimedOut;
        private ISearchJob _searchJob;
        private ISearchResult _searchResult;
        private COMException _searchException;
        /// <summary>
        /// A single callback object is reused for every search; AsynchronousSearch attaches
        /// OnSearchCompleted before each BeginSearch, and both completion paths detach it.
        /// </summary>
        private readonly SearchCompletedCallback _searchCallback;

        private readonly MonitorManager _monMgr;
        private readonly Thread _monMgrThread;
        /// <summary>
        /// Cached result shared by all callers. Url and Updates are both null when nothing valid is
        /// held, which DidFulfilSearchConditions treats as a reason to search.
        /// </summary>
        private UpdateResult _ur;
        private readonly Timer _multipleQueriesTimer;
        /// <summary>
        /// True while the cache window is open; GetUpdates sets it after a successful search, and
        /// OnMultipleQueriesTimer clears it.
        /// </summary>
        private bool _uiWithinGetUpdateThreshold;

        /// <summary>
        /// _syncUpdates serializes whole requests and cache invalidation. _syncWaitingClient guards
        /// only the waiting list, so that list can be read and changed while another request holds
        /// _syncUpdates.
        /// </summary>
        private readonly object _syncUpdates = new object();
        private readonly object _syncWaitingClient = new object();
        /// <summary>
        /// Clients that have entered Updates and not yet finished; the same client can appear more
        /// than once, and removal deletes one occurrence.
        /// </summary>
        private readonly List<WindowsUpdateClient> _waitingClients;

        /// <summary>
        /// Double-checked locking: the volatile _instance lets a thread that skips the lock see a
        /// fully built object. If the constructor throws, _instance stays null and the next call
        /// tries again.
        /// </summary>
        public static IWindowsUpdate Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRootSingleton)
                    {
                        if (_instance == null)
                        {
                            _instance = new WindowsUpdate();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unknown clients get an empty UpdateResult at once. A known client is added to the
        /// waiting list before it blocks on the lock, so a request already holding the lock can see
        /// it through GetOtherClientWait. A search failure unregisters the client and rethrows
        /// without syncing; on success the result is synced, then the client is unregistered.
        /// </summary>
        public UpdateResult Updates(WindowsUpdateClient client, bool forceSearch)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::Updates => {0} is asking for updates. Acquiring lock ...", _ut.ConvertClientToString(client));
            }

            if (client != WindowsUpdateClient.Asset && client != WindowsUpdateClient.PatchModule)
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.WarnFormat("WU::Updates => Unknown client. Exiting.");
                }
                return new UpdateResult();
            }

            AddToWaitingClients(client);

            lock (_syncUpdates)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("WU::Updates => {0} acquired lock", _ut.ConvertClientToString(client));
                }

                // Starts the service with a two-minute timeout if it is stopped, before any search
                // is attempted.
                if (!ServiceUtil.IsRunning(_wuaService))
                {
                    ServiceUtil.StartServiceForceSetting(_wuaService, true, new TimeSpan(0,2,0), null, true);
                }

                UpdateResult result;
                try
                {
                    // Asset requests take the retrying path, which also submits results;
                    // PatchModule requests call GetUpdates directly.
                    result = client == WindowsUpdateClient.Asset ? SubmitUpdatesToAsset(forceSearch) : GetUpdates(forceSearch);
                }
                catch (Exception)
                {
                    // Unregisters the client before rethrowing, so a failed request does not stay
                    // listed as waiting.
                    RemoveFromWaitingClients(client);
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("WU::Updates => {0} request for updates in-completed. Throwing exception", _ut.ConvertClientToString(client));
                    }
                    throw;
                }

                // The current client is still in the waiting list here, so only the opposite kind
                // is checked; removal follows the sync.
                _sc.Sync(client, ref result, GetOtherClientWait(client));
                
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("WU::Updates => {0} request for updates completed", _ut.ConvertClientToString(client));
                }
                RemoveFromWaitingClients(client);

                // PatchModule gets the result filtered to the Wua search source, and only after
                // the unfiltered result has been synced.
                if (client == WindowsUpdateClient.PatchModule)
                {
                    var source = new List<SearchSource> { SearchSource.Wua };
                    result = _ut.FilterUpdateResult(ref result, source);
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.DebugFormat("WU::Updates => Giving {0} wua search updates to {1}", result.Updates.Length,_ut.ConvertClientToString(client));
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// The client argument is used only for logging. The AssetSubmission value that
        /// GetSerializedUpdates may change is discarded here.
        /// </summary>
        public UpdateResult SerializedUpdates(WindowsUpdateClient client)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::SerializedUpdates => {0} is asking for serialized updates", _ut.ConvertClientToString(client));
            }
            AssetSubmission ads = AssetSubmission.All;
            return GetSerializedUpdates(ref ads);
        }

        public bool IsRebootAfterLastInstall()
        {
            return _monMgr.RebootAfterLastInstall;
        }

        public string ConvertCategoryToString(Category category)
        {
            return _ut.ConvertCategoryToString(category);
        }

        public string ConvertUpdateStatusToString(UpdateStatus status)
        {
            return _ut.ConvertUpdateStatusToString(status);
        }

        private static readonly Object SyncRootSingleton = new Object();
        private static volatile IWindowsUpdate _instance;

        /// <summary>
        /// Negates the date comparison so that a sort puts the newest record first, at index 0.
        /// </summary>
        private class UpdateHistoryEntryComparer : IComparer<UpdateHistoryRecord>
        {
            public int Compare(UpdateHistoryRecord x, UpdateHistoryRecord y)
            {
                //Invert so that entries can be sorted descending.
                return -x.Date.CompareTo(y.Date);
            }
        }

        /// <summary>
        /// Private, so only Instance can create it. It builds the helpers, traces the service
        /// details, creates both one-shot timers and starts the install monitor thread.
        /// </summary>
        private WindowsUpdate()
        {
            _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);
            _ads = new AssetDataSubmission();
            _sc = new SyncComponents();
            _lu = new LocalUpdate();
            _ut = new Utilities();

            WuaServiceInfo info = _ut.GetWindowsUpdateServiceInfo();
            _logger.Trace(
                "******************************* Started ******************************************");
            _logger.TraceFormat("* WUA Service Name: {0}", info.DisplayName);
            _logger.TraceFormat("* WUA Service Version: {0}", info.Version);
            _logger.TraceFormat("* WUA Service Status: {0}", info.Status);
            _logger.TraceFormat("* WUA API Version: {0}", _ut.GetWuaapiVersion());
            _logger.Trace(
                "**********************************************************************************");

            _waitingClients = new List<WindowsUpdateClient>();

            _ur = new UpdateResult();
            _uiWithinGetUpdateThreshold = false;
            // AutoReset is false, so the window timer fires once and restarts only after the next
            // successful search in GetUpdates.
            _multipleQueriesTimer = new Timer(MultipleQueriesTime * 60 * 1000) { AutoReset = false };
            _multipleQueriesTimer.Elapsed += OnMultipleQueriesTimer;

            _timer = new Timer(DiscoveryConfig.Instance.WUATimeOutInMins * 60 * 1000) { AutoReset = false};
            _timer.Elapsed += OnSearchTimer;
            _searchCallback = new SearchCompletedCallback();

            _monMgr = new MonitorManager();
            // OnInstallComplete calls Updates, so an install event waits on _syncUpdates like any
            // other request.
            _monMgr.InstallComplete += OnInstallComplete;
            // The monitor runs on its own thread from construction onward. It is started here and
            // never stopped in this class; as a background thread it ends with the process.
            _monMgrThread = new Thread(_monMgr.StartMonitoring)
            {
                Name = "MonitorManager", IsBackground = true
            };
            _monMgrThread.Start();

        }

        /// <summary>
        /// Tries GetUpdates once. On any exception it stops and starts the service, each with a
        /// two-minute timeout, and tries once more, rethrowing if that also fails. Only a result
        /// that was obtained is submitted with AssetSubmission.All.
        /// </summary>
        private UpdateResult SubmitUpdatesToAsset(bool forceSearch)
        {
            UpdateResult result = new UpdateResult();
            bool exceptionFound = false;
            try
            {
                result = GetUpdates(forceSearch);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("WU::SubmitUpdatesToAsset => First attempt to get updates. Received Wua exception. {0}", e);
                }
                exceptionFound = true;
            }

            if (exceptionFound)
            {
                //Restart the WUA service and try again.
                _logger.Trace("WU::SubmitUpdatesToAsset => Restarting Wua service. And trying again");
                ServiceUtil.StopService(_wuaService, true, new TimeSpan(0, 2, 0));
                ServiceUtil.StartService(_wuaService, true, new TimeSpan(0, 2, 0));

                try
                {
                    result = GetUpdates(forceSearch);
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("WU::SubmitUpdatesToAsset => Second attempt to get updates. Received Wua exception. {0}", e);
                    }
                    throw;        
                }
            }
            _ads.Submit(ref result, AssetSubmission.All);
            return result;
        }

        /// <summary>
        /// Builds a result from the SyncComponents cache without searching. It keeps the
        /// Wua-sourced entries if a cached list exists, then lets LocalUpdate add to the list. It
        /// keeps the cached Url.
        /// </summary>
        private UpdateResult GetSerializedUpdates(ref AssetSubmission ads)
        {
            UpdateResult result = _sc.GetSerializedUpdates();
            List<UpdateInfo> updates;

            if (result.Updates != null)
            {
                var source = new List<SearchSource> {SearchSource.Wua};
                var adsUpdateResult = _ut.FilterUpdateResult(ref result, source);
                updates = new List<UpdateInfo>(adsUpdateResult.Updates);

                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("WU::SubmitUpdatesToAssetHelper => Using {0} updates from cached WUA result",
                        adsUpdateResult.Updates.Length);
                }
            }
            else
            {
                updates = new List<UpdateInfo>();
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("WU::SubmitUpdatesToAssetHelper => No cached WUA result found");
                }                
            }

            // Checked before local updates are appended, so ads becomes PatchOtherOnly only when
            // the cached Wua entries are absent or empty.
            if (updates.Count == 0)
            {
                ads = AssetSubmission.PatchOtherOnly;
            }

            _lu.GetInstalledUpdates(ref updates);

            var updateResult = new UpdateResult
            {
                Url = result.Url,
                Updates = updates.ToArray()
            };
            return updateResult;
        }
               
        /// <summary>
        /// Returns the shared _ur and refreshes it first only when DidQualifyForSearch allows. If
        /// the refresh fails, Url and Updates are both set to null so the next call searches again,
        /// and the exception propagates to the caller.
        /// </summary>
        private UpdateResult GetUpdates(bool forceSearch)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::GetUpdates => Qualifying for new search. Force Search = {0}",
                    forceSearch ? "YES" : "NO");
            }

            string reason;
            if (DidQualifyForSearch(out reason, forceSearch))
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("WU::GetUpdates => Qualified. Reason, {0}", reason);
                }
                try
                {
                    _ur.Url = _ut.GetUpdateServerUrl();
                    _ur.Updates = GetUpdatesHelper();
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("WU::GetUpdates => {0}", e.ToString());
                    }

                    _ur.Url = null;
                    _ur.Updates = null;
                    throw;
                }
                
                // A fresh search already covers any installs, so the monitor's flag is cleared;
                // otherwise the next request would search again at once.
                _monMgr.InstalledUpdates = false;

                // The window opens only if it is closed. A forced search inside an open window
                // first closes it through OnMultipleQueriesTimer, so the timer starts again from
                // zero here.
                if (!_uiWithinGetUpdateThreshold)
                {
                    _uiWithinGetUpdateThreshold = true;
                    _multipleQueriesTimer.Start();
                    
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("WU::GetUpdates => Multiple queries timer STARTED");
                    }
                }
            }
            else
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("WU::GetUpdates => Did not qualify for new search for updates.");
                }
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::GetUpdates => Returing {0} updates", _ur.Updates.Length);
            }
            return _ur;
        }

        /// <summary>
        /// Logs each installed title and the reboot flag, then calls Updates for the asset client
        /// without forcing. A new search runs only if DidFulfilSearchConditions finds a reason,
        /// such as the monitor's InstalledUpdates flag being set.
        /// </summary>
        private void OnInstallComplete(object sender, InstallCompleteEventArgs args)
        {
            foreach (string title in args.InstalledUpdates)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("WU::OnInstallComplete => " + title);
                }
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::OnInstallComplete => {0}", args.Reboot ? "Reboot" : "Do not reboot");
            }
            Updates(WindowsUpdateClient.Asset, false);
        }

        /// <summary>
        /// Normal conditions are checked first. Only when none holds does forceSearch clear the
        /// cache and window through OnMultipleQueriesTimer. That call takes _syncUpdates again on
        /// the same thread, which is allowed because C# locks are reentrant.
        /// </summary>
        private bool DidQualifyForSearch(out string reason, bool forceSearch)
        {
            if (DidFulfilSearchConditions(out reason))
            {
                return true;
            }

            if (forceSearch)
            {
                OnMultipleQueriesTimer(null, null);
                reason = "Forced search.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks in order for no cached result, a closed window, or reported installs. Reading the
        /// install flag also clears it, so one report leads to at most one search.
        /// </summary>
        private bool DidFulfilSearchConditions(out string reason)
        {
            if (_ur.Url == null || _ur.Updates == null)
            {
                reason = "There is no previous update result.";
                return true;
            }

            if (!_uiWithinGetUpdateThreshold)
            {
                reason = "Outside the theshhold time";
                return true;
            }

            if (_monMgr.InstalledUpdates)
            {
                _monMgr.InstalledUpdates = false;
                reason = "Installed update property is true";
                return true;
            }

            reason = "Unknown";
            return false;
        }

        /// <summary>
        /// Runs a full online search and turns it into an UpdateInfo array. The searcher's service
        /// is picked from the registered services by exact ID, and internalWSUS takes precedence
        /// over msService. If neither is registered, the searcher keeps its defaults.
        /// </summary>
        private UpdateInfo[] GetUpdatesHelper()
        {
            var session = new UpdateSessionClass {UserLocale = 1033};
            IUpdateSearcher searcher = session.CreateUpdateSearcher();
            // Online searching asks the update server instead of only the local cache.
            searcher.Online = true;

            IUpdateService msService = null;
            IUpdateService internalWSUS = null;          
            IUpdateServiceManager mgr = session.CreateUpdateServiceManager();
            foreach (IUpdateService service in mgr.Services)
            {
                switch (service.ServiceID)
                {
                    case "9482f4b4-e343-43b6-b170-9a65bc822c77":
                        msService = service;
                        break;
                    case "7971f918-a847-4430-9279-4a52d1efe18d":
                        internalWSUS = service;
                        break;
                }
            }

            if (internalWSUS != null)
            {
                searcher.ServiceID = internalWSUS.ServiceID;
                // ssOthers is set only when that service has a URL; otherwise ServerSelection
                // keeps its default.
                if (internalWSUS.ServiceUrl != null)
                {
                    searcher.ServerSelection = ServerSelection.ssOthers;
                }
            }
            else if (null != msService)
            {
                searcher.ServiceID = msService.ServiceID;
                searcher.ServerSelection = msService.ServiceUrl == null
                    ? ServerSelection.ssWindowsUpdate
                    : ServerSelection.ssOthers;
            }
            // Search results and history are both keyed by UpdateID, which lets ExtractUpdates
            // join them. MergeThirdPartyPatches and LocalUpdate then work on the same list before
            // it becomes an array.
            SortedList<string, IUpdate> updates = GetPatchList(searcher);
            Dictionary<string, List<UpdateHistoryRecord>> histories = GetPatchHistory(searcher);
            List<UpdateInfo> downloadableUpdates = ExtractUpdates(ref updates, ref histories);
            MergeThirdPartyPatches(ref updates, ref downloadableUpdates);
            _lu.GetInstalledUpdates(ref downloadableUpdates);
            return downloadableUpdates.ToArray();
        }

        /// <summary>
        /// Runs each criteria string through AsynchronousSearch and keys the results by UpdateID,
        /// keeping the first occurrence. The one criteria here matches both installed and
        /// not-installed updates.
        /// </summary>
        private SortedList<string, IUpdate> GetPatchList(IUpdateSearcher searcher)
        {
            var criteriaToSearch = new List<string> { "IsInstalled=0 or IsInstalled=1" };
            var retVal = new SortedList<string, IUpdate>();

            foreach (string criteria in criteriaToSearch)
            {
                ISearchResult searchResult = AsynchronousSearch(searcher, criteria);

                foreach (IUpdate update in searchResult.Updates)
                {
                    if (!retVal.ContainsKey(update.Identity.UpdateID))
                    {
                        retVal.Add(update.Identity.UpdateID, update);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Starts a WUA search and blocks, polling every 500 ms, until the completion callback or
        /// the timeout timer sets _searchOver. Failures are raised in this order: the callback's
        /// COMException, then the timeout, then a null result. All state lives in shared fields, so
        /// one search at a time is assumed; each call path shown reaches it inside _syncUpdates.
        /// </summary>
        private ISearchResult AsynchronousSearch(IUpdateSearcher searcher, string criteria)
        {
            if(_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::AsynchronousSearch => criteria:{0}", criteria);
            }
            _searchOver = false;
            _timerTimedOut = false;
            _searchJob = null;
            _searchResult = null;
            _searchException = null;
            _searchCallback.UpdateSearcher = searcher;
            // Attached for this search only; both completion paths detach it, so one handler is
            // attached while the job runs.
            _searchCallback.SearchCompleted += OnSearchCompleted;

            try
            {
                _searchJob = searcher.BeginSearch(criteria, _searchCallback, null);
            }
            catch (COMException e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("WU::AsynchronousSearch => {0}", e.ToString());
                }
                throw;                
            }

            // The timeout starts only after BeginSearch returns a job, because OnSearchTimer calls
            // RequestAbort on _searchJob.
            _timer.Start();
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("WU::AsynchronousSearch => waiting");
            }
            // With a 10-minute timeout, for example, this loop runs up to about 1,200 times before
            // OnSearchTimer ends it.
            while (!_searchOver)
            {
                Thread.Sleep(500);
            }

            if (_searchException != null)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("WU::AsynchronousSearch => {0}", _searchException.ToString());
                }
                throw _searchException;
            }

            if (_timerTimedOut)
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.WarnFormat("WU::AsynchronousSearch => Timer timed out. Could not retrieve update information within aloted time.");
                }
                throw new Exception("Aborted search because it was taking too long to finish. SEARCH_TIMEOUT");
            }

            if (_searchResult == null)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("WU::AsynchronousSearch => Null search result");
                }
                throw new Exception("Null search result. NULL_RESULT");
            }

            _logger.TraceFormat("WU::AsynchronousSearch => Found Microsoft patches [{0}]", _searchResult.Updates.Count);

            return _searchResult;
        }

        /// <summary>
        /// Runs when the search exceeds the timeout. It stops the timer, detaches OnSearchCompleted
        /// so a later callback does not set the result fields, and asks the job to abort.
        /// </summary>
        private void OnSearchTimer(object sender, ElapsedEventArgs e)
        {
            _timer.Stop();
            _searchCallback.SearchCompleted -= OnSearchCompleted; 

            try
            {
                _searchJob.RequestAbort();
            }
            catch (COMException ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("WU::OnSearchTimer => {0}", ex.ToString());
                }
                throw;                
            }
            finally
            {
                // These flags are set whether or not RequestAbort throws, so the waiting loop in
                // AsynchronousSearch always ends after a timeout.
                _timerTimedOut = true;
                _searchOver = true;
            }
        }

        /// <summary>
        /// Closes the cache window and drops the cached Url and Updates, so the next request
        /// searches again. It runs on the timer thread after MultipleQueriesTime minutes or
        /// directly for a forced search. The lock keeps it from clearing the cache while a request
        /// is using it.
        /// </summary>
        private void OnMultipleQueriesTimer(object sender, ElapsedEventArgs e)
        {
            lock (_syncUpdates)
            {
                _multipleQueriesTimer.Stop();
                _uiWithinGetUpdateThreshold = false;
                _ur.Url = null;
                _ur.Updates = null;
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("WU::OnMultipleQueriesTimer => Multiple queries timer STOPPED");
                }
            }
        }

        /// <summary>
        /// Stops the timeout, detaches itself, and records the exception and result. It sets
        /// _searchOver last, after the fields the waiting loop reads.
        /// </summary>
        private void OnSearchCompleted(object sender, SearchCompletedEventArgs args)
        {
            _timer.Stop();
            _searchCallback.SearchCompleted -= OnSearchCompleted;
            _searchException = args.Exception;
            _searchResult = args.SearchResult;           
            _searchOver = true;
        }

        /// <summary>
        /// Reads the whole update history in one query and groups every record by UpdateID. A count
        /// of zero or less returns an empty map without querying.
        /// </summary>
        private Dictionary<string, List<UpdateHistoryRecord>> GetPatchHistory(IUpdateSearcher searcher)
        {
            var retVal = new Dictionary<string, List<UpdateHistoryRecord>>();
            int totalHit = searcher.GetTotalHistoryCount();
            if (totalHit <= 0)
            {
                return retVal;
            }
            IUpdateHistoryEntryCollection searchResult = searcher.QueryHistory(0, totalHit);
            foreach (IUpdateHistoryEntry history in searchResult)
            {
                var newValue = new UpdateHistoryRecord
                {
                    Date = history.Date,
                    ResultCode = history.ResultCode
                };

                if (retVal.ContainsKey(history.UpdateIdentity.UpdateID))
                {
                    retVal[history.UpdateIdentity.UpdateID].Add(newValue);
                }
                else
                {
                    var records = new List<UpdateHistoryRecord> { newValue };
                    retVal.Add(history.UpdateIdentity.UpdateID, records);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Turns each IUpdate into an UpdateInfo with metadata and a status derived from its
        /// history, leaving out entries whose status is Uninstalled. If one update throws, it is
        /// logged and skipped, and counter is decremented so the logged indexes stay consecutive.
        /// </summary>
        private List<UpdateInfo> ExtractUpdates(ref SortedList<string, IUpdate> updates,
            ref Dictionary<string, List<UpdateHistoryRecord>> histories)
        {
            List<UpdateInfo> retVal = new List<UpdateInfo>();
            int counter = 0;

            foreach (IUpdate update in updates.Values)
            {
                counter++;

                UpdateInfo info = new UpdateInfo();

                try
                {

                    info.Title = update.Title;
                    info.Description = update.Description;
                    info.Products = _ut.GetNamesFromCategory(update.Categories, CategoryType.Product);
                    info.ProductGuid = Utilities.GetProductGuid(update.Categories);
                    info.KbArticleIDs = _ut.GetStringsFromCollection(update.KBArticleIDs);
                    info.MoreInfoUrLs = _ut.GetStringsFromCollection(update.MoreInfoUrls);
                    info.CategoryGuid = Utilities.GetClassificationGuid(update.Categories);

                    var array = _ut.GetNamesFromCategory(update.Categories, CategoryType.UpdateClassification);
                    // Only the first classification name is kept; an update with none gets
                    // "Unknown".
                    info.CategoryString = array.Length > 0 ? array[0] : "Unknown";

                    info.ReleaseDate = update.LastDeploymentChangeTime;
                    info.SearchSource = SearchSource.Wua;

                    List<UpdateHistoryRecord> filteredHistory = null;

                    if (histories.ContainsKey(update.Identity.UpdateID))
                    {
                        filteredHistory = histories[update.Identity.UpdateID];
                    }

                    // GetUpdateStatus sorts this list in place, so the histories map passed in is
                    // reordered as well.
                    info.Status = GetUpdateStatus(update, ref filteredHistory, out info.IsInstalled, out info.Date);

                    //Print the record being processed
                    string updateTitleRecordString = string.Format("[{0}] Title: {1}", counter, info.Title);
                    string statusRecordString = string.Format("          Status: {0}", info.Status);

                    if (info.Status != UpdateStatus.Uninstalled)
                    {
                        if (info.IsInstalled != update.IsInstalled)
                        {
                            info.IsInstalled = update.IsInstalled;
                            info.Status = update.IsInstalled ? UpdateStatus.Installed : UpdateStatus.NotInstalled;
                        }
                        info.UpdateId = update.Identity.UpdateID;
                        retVal.Add(info);
                        statusRecordString += " Reported: YES";
                    }
                    else
                    {
                        statusRecordString += " Reported: NO";
                    }

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("WU::ExtractUpdates => " + updateTitleRecordString);
                        _logger.Debug("WU::ExtractUpdates => " + statusRecordString);
                    }
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("WU::ExtractUpdates => {0}", e.ToString());
                    }
                    counter--;
                }
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("WU::ExtractUpdates => Total updates extracted: {0}", retVal.Count);
            }
            return retVal;
        }

        /// <summary>
        /// Starts from the update's own IsInstalled flag and LastDeploymentChangeTime, then refines
        /// the status with the newest history record. Installed with orcSucceededWithErrors gives
        /// InstalledWithErrors and the record's date. Not installed with orcFailed gives Failed.
        /// Not installed with orcNotStarted or any unlisted code gives NotInstalled with a null
        /// date.
        /// </summary>
        private UpdateStatus GetUpdateStatus(IUpdate update, ref List<UpdateHistoryRecord> histories, out bool installed, out DateTime? date)
        {
            date = null;
            installed = update.IsInstalled;
            UpdateStatus status;

            if (installed)
            {
                date = update.LastDeploymentChangeTime;
                status = UpdateStatus.Installed;
            }
            else
            {
                status = UpdateStatus.NotInstalled;
            }

            if (histories != null && histories.Count > 0)
            {
                // Sorts newest first, so index 0 is the latest attempt; List.Sort is not stable,
                // so records with equal dates have no fixed order.
                histories.Sort(new UpdateHistoryEntryComparer());
                UpdateHistoryRecord history = histories[0];

                date = history.Date;
                if (installed)
                {
                    status = history.ResultCode == OperationResultCode.orcSucceededWithErrors
                        ? UpdateStatus.InstalledWithErrors
                        : UpdateStatus.Installed;
                }
                else
                {
                    switch (history.ResultCode)
                    {
                        case OperationResultCode.orcAborted:
                            status = UpdateStatus.Aborted;
                            break;
                        case OperationResultCode.orcFailed:
                            status = UpdateStatus.Failed;
                            break;
                        case OperationResultCode.orcNotStarted:
                            status = UpdateStatus.NotInstalled;
                            date = null;
                            break;
                        case OperationResultCode.orcInProgress:
                            status = UpdateStatus.InProgress;
                            break;
                        default:
                            date = null;
                            status = UpdateStatus.NotInstalled;
                            break;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Appends under its own lock and traces the whole list; with Asset and then PatchModule
        /// waiting, both names are logged separated by a comma.
        /// </summary>
        private void AddToWaitingClients(WindowsUpdateClient client)
        {
            lock(_syncWaitingClient)
            {
                _waitingClients.Add(client);

                string clientList = null;
                foreach(WindowsUpdateClient waitingClient in _waitingClients)
                {
                    if (clientList == null)
                    {
                        clientList = _ut.ConvertClientToString(waitingClient);
                    }
                    else
                    {
                        clientList = clientList + " , " + _ut.ConvertClientToString(waitingClient);
                    }
                }

                _logger.TraceFormat("WU::AddToWaitingClients => Clients waiting for updates: [{0}]", clientList);
            }
        }

        /// <summary>
        /// Removes one occurrence of the client and traces who is left; with an empty list,
        /// clientList stays null and formats as empty brackets.
        /// </summary>
        private void RemoveFromWaitingClients(WindowsUpdateClient client)
        {
            lock (_syncWaitingClient)
            {
                _waitingClients.Remove(client);
                
                string clientList = null;
                foreach (WindowsUpdateClient waitingClient in _waitingClients)
                {
                    if (clientList == null)
                    {
                        clientList = _ut.ConvertClientToString(waitingClient);
                    }
                    else
                    {
                        clientList = clientList + " , " + _ut.ConvertClientToString(waitingClient);
                    }
                }

                _logger.TraceFormat("WU::RemoveFromWaitingClients => Removed client {0}. Clients waiting for updates: [{1}]",
                    _ut.ConvertClientToString(client), clientList);
            }
        }

        /// <summary>
        /// Reports whether the opposite kind is waiting, so Asset checks for PatchModule and
        /// PatchModule checks for Asset; any other value returns false.
        /// </summary>
        private bool GetOtherClientWait(WindowsUpdateClient client)
        {
            lock (_syncWaitingClient)
            {
                if (client == WindowsUpdateClient.Asset)
                {
                    return _waitingClients.Contains(WindowsUpdateClient.PatchModule);
                }
                else if (client == WindowsUpdateClient.PatchModule)
                {
                    return _waitingClients.Contains(WindowsUpdateClient.Asset);
                }
                return false;
            }
        }

        /// <summary>
        /// Carries what EndSearch produced: the search result, or the COMException it threw with a
        /// null result.
        /// </summary>
        private class SearchCompletedEventArgs : EventArgs
        {
            private readonly ISearchResult _searchResult;
            private readonly COMException _ex;
               
            public SearchCompletedEventArgs(ISearchResult searchResult, COMException ex)
            {
                _searchResult = searchResult;
                _ex = ex;
            }

            public ISearchResult SearchResult
            {
                get { return _searchResult; }
            }

            public COMException Exception
            {
                get { return _ex; }
            }
        }

        /// <summary>
        /// WUA calls Invoke when the job finishes. Invoke calls EndSearch on the searcher set
        /// through UpdateSearcher and raises SearchCompleted with either the result or the
        /// COMException. Only COMException is caught, and UpdateSearcher must be set before
        /// BeginSearch.
        /// </summary>
        private class SearchCompletedCallback : ISearchCompletedCallback
        {
            public event EventHandler<SearchCompletedEventArgs> SearchCompleted;
            private IUpdateSearcher _updateSearcher;

            public SearchCompletedCallback()
            {
                _updateSearcher = null;
            }

            public IUpdateSearcher UpdateSearcher
            {
                set { _updateSearcher = value; }
            }

            public void Invoke(ISearchJob job, ISearchCompletedCallbackArgs args)
            {
                ISearchResult searchResult = null;
                COMException ex = null;

                try {

                    searchResult = _updateSearcher.EndSearch(job);
                }
                catch (COMException e)
                {
                    ex = e;
                }

                // If there is no subscriber, as after OnSearchTimer has detached the handler, the
                // outcome is dropped.
                if (SearchCompleted != null)
                {
                    SearchCompleted(this, new SearchCompletedEventArgs(searchResult, ex));
                }
            }
        }
    }
}
