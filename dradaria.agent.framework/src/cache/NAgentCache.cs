using System;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using Microsoft.Win32;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Keeps the installer for the version named by the server or by a remote request in a local
    /// cache. Only one initialization runs at a time, on its own thread. A failed run that used
    /// server data is retried once after 15 minutes.
    /// </summary>
    public class NAgentCache
    {
        #region Variables
        /// <summary>
        /// Singleton for NAgentCache
        /// </summary>
        private static volatile NAgentCache _instance = null;

        private static readonly object SyncRootSingleton = new object();

        /// <summary>
        /// Guards _inProgress and _initQueued
        /// </summary>
        private readonly object _initLock = new object();

        private const int RetryDownloadTimeInMins = 15;

        /// <summary>
        /// logger for this class
        /// </summary>
        private readonly AgentLog _logger = null;

        /// <summary>
        /// NAgentCacheManager for this class
        /// </summary>
        private readonly NAgentCacheManager _cacheMgr;

        /// <summary>
        /// Net4Cache for this class
        /// </summary>
        private readonly Net4Cache _net4Mgr;

        /// <summary>
        /// NAPreInstallerCache for this class
        /// </summary>
        private readonly NAPreInstallerCache _preInstallerMgr;

        /// <summary>
        /// Thread for Init
        /// </summary>
        private Thread _thread = null;

        /// <summary>
        /// Flag is set to true when initialization is in progress
        /// </summary>
        private bool _inProgress = false;

        /// <summary>
        /// Flag is set to true when message to re-run initialization is received
        /// and false when re-run is started.
        /// </summary>
        private bool _initQueued = false;

        /// <summary>
        /// Timer for retry interval
        /// </summary>
        private System.Timers.Timer _timer = null;

        /// <summary>
        /// Version currently being Initialized
        /// </summary>
        private string _inProgressVersion;
        #endregion

        #region Provider functions
        /// <summary>
        /// Double-checked locking. The field is volatile, so the second null check sees a fully
        /// built instance.
        /// </summary>
        public static NAgentCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRootSingleton)
                    {
                        if (_instance == null)
                            _instance = new NAgentCache();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private ctor
        /// </summary>
        private NAgentCache()
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof(NAgentCache)), null, null);
            _net4Mgr = Net4Cache.Instance;
            _preInstallerMgr = NAPreInstallerCache.Instance;
            _cacheMgr = new NAgentCacheManager();
            // Every change of this server config item starts a new initialization.
            AgentConfigManager.RegisterConfigItem("Installation: Deployment Product Version", OnServerVersionReceived);
        }

        /// <summary>
        /// Set by InitWithParamAsync and used by the next Init, which clears it.
        /// </summary>
        private Communication.DataStructures.FileDescription _rfd = null;

        /// <summary>
        /// Initialize singleton object asynchronously with parameters
        /// </summary>
        /// <param name="fd">FileDescription object received from remoting connection</param>
        public void InitWithParamAsync(Communication.DataStructures.FileDescription fd)
        {
            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("InitWithParamAsync => Started");

            // Set before InitAsync, so if a run is in progress, its queued rerun picks this
            // descriptor up.
            _rfd = fd;
            InitAsync();
        }

        /// <summary>
        /// Initialize singleton object asynchronously
        /// </summary>
        public void InitAsync()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("InitAsync => Started");

            // While a run is active, further requests only set _initQueued. Any number of them
            // causes a single rerun.
            lock (_initLock)
            {
                if (_inProgress)
                {
                    if (_logger.IsDebugEnabled) _logger.Debug("InitAsync => Call queued");
                    _initQueued = true;
                    return;
                }
                _inProgress = true;
                _thread = new Thread(Init);
                _thread.Start();
            }
        }

        /// <summary>
        /// Check to see if an agent is cached
        /// </summary>
        /// <param name="fd">File description of the agent to check</param>
        /// <param name="md5">true=MD5 false=file size</param>
        /// <returns>true=cached false=not cached</returns>
        public bool IsAgentCached(ref Communication.DataStructures.FileDescription fd, bool md5)
        {
            NAgentVersion av = ConvertFileDescriptorToNAgentVersion(ref fd);
            if (av == null)
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error("IsAgentCachedHelper => Null NAgentVersion object");
                return false;
            }

            if (!av.IsValid())
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error("IsAgentCachedHelper => Invalid NAgentVersion object");
                return false;
            }

            // In the event NC is triggering the pre-installer before
            // the upload of the new version is complete causing the
            // md5 or lengths to be mismatch, we cannot allow the
            // uploader to overwrite the destination because it will
            // be locked by the pre-installer. Therefore the uploader
            // will fail to upload the updated file (i.e. agent). As a
            // results NC will keep crying loud about lost of git connection.
            // To resolve this, we make IsAgentCached to return false while
            // the cache agent is being initialized (done on initialization).
            if (_inProgress)
            {
                // During initialization, an unknown version and the version being downloaded both
                // report not cached. Other versions are checked normally.
                if (string.IsNullOrEmpty(_inProgressVersion))
                    return false;

                if (string.Equals(_inProgressVersion, av.Version, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return _cacheMgr.IsAgentCached(av, md5);
        }

        /// <summary>
        /// Convert FileDescriptor object from remoting connection to NAgentVersion object
        /// </summary>
        /// <param name="fd">FileDescription object received from remoting connection</param>
        /// <returns>NAgentVersion object</returns>
        public NAgentVersion ConvertFileDescriptorToNAgentVersion(ref Communication.DataStructures.FileDescription fd)
        {
            // All five fields are required and Size must be positive, otherwise null is returned.
            if (fd == null) return null;
            bool error = string.IsNullOrEmpty(fd.Version);
            error |= string.IsNullOrEmpty(fd.DownloadUri);
            error |= string.IsNullOrEmpty(fd.ResourcePath);
            error |= (fd.Size <= 0);
            error |= string.IsNullOrEmpty(fd.Checksum);
            if (error) return null;

            return new NAgentVersion
            {
                Version = fd.Version,
                DownloadUri = fd.DownloadUri,
                FileName = fd.ResourcePath,
                FileSize = fd.Size,
                Checksum = fd.Checksum
            };
        }

        /// <summary>
        /// Get the cached agent's path
        /// </summary>
        /// <param name="av">version of the agent</param>
        /// <returns>path to the cached agent. null if the agent is not cached</returns>
        public string GetCachedAgentPath(ref NAgentVersion av)
        {
            return _cacheMgr.GetCachedAgentPath(av, false);
        }
        #endregion

        #region Provider private functions
        /// <summary>
        /// Initialize singleton object
        /// </summary>
        private void Init()
        {
            // A pending retry is cancelled because this run replaces it.
            StopRetryTimer();

            bool remoting;
            NAgentVersion av = GetInfoFromServerOrRemoting(out remoting);
            
            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("Init => NAgentVersion object received from {0}", remoting ? "Remoting" : "Server");

            if (av == null)
            {
                if (_logger.IsErrorEnabled)
                    _logger.ErrorFormat("Init => Null NAgentVersion object");

                // We can ignore rfd, we won't want to download anything.
                // Download will be update on next interval
                if (remoting == false)
                    StartRetryTimer();
                
                InitExit();
                return;
            }

            // IsAgentCached reports this version as not cached until InitExit clears it.
            _inProgressVersion = av.Version;

            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("Init => Received from {0} DownloadUri: {1} Version: {2} Filename: {3}",
                    remoting ? "Remoting" : "Server", av.DownloadUri, av.Version, av.FileName);

            // Passes false, so the check compares file size rather than MD5.
            if (_cacheMgr.IsAgentCached(av, false))
            {
                // No need to download this version of the agent
                if (_logger.IsDebugEnabled)
                    _logger.DebugFormat("Init => {0} {1} already cached", av.FileName, av.Version);

                InitExit();
                return;
            }

            // Download this version of the agent
            if (!Download(av))
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error("Init => Failed to download");

                // We can ignore rfd, we won't want to download anything.
                // Download will be update on next interval
                if (remoting == false)
                    StartRetryTimer();
                
                InitExit();
                return;
            }

            // Older cached versions are cleared only after a successful download.
            _cacheMgr.ClearOldCache();
            InitExit();
        }

        /// <summary>
        /// Exit Init()
        /// </summary>
        private void InitExit()
        {
            // The queued rerun runs on this thread before the flags are reset. So _inProgress
            // stays true throughout, and each rerun nests one call deeper.
            bool rerun;
            lock (_initLock)
            {
                rerun = _initQueued;
                _initQueued = false;
                if (!rerun)
                {
                    _inProgress = false;
                    _inProgressVersion = null;
                }
            }
            if (rerun)
                Init();
        }

        /// <summary>
        /// Download the version of the agent
        /// </summary>
        /// <param name="av">NAgentVersion to download</param>
        /// <returns>true=success false=failure</returns>
        private bool Download(NAgentVersion av)
        {
            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("Download => Downloading agent DownloadUri: {0}  Version: {1} Filename: {2}",
                    av.DownloadUri, av.Version, av.FileName);

            // Build the downloadUri
            string downloadUri = @"/" + CleanPath(av.DownloadUri) + @"/" + av.FileName;

            // Get destination path
            string localPath = _cacheMgr.GetCachedAgentPath(av, true);

            if (string.IsNullOrEmpty(localPath))
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error("Download => Invalid localPath");
                return false;
            }

            // Delete existing hard link to prevent file lock
            DeleteOldVersionFiles(localPath);

            // Download the agent
            try
            {
                FileDownloader.DownloadFromServer(downloadUri, localPath);
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("Download => Failed to download. downloadUri: {0} localPath: {1}", downloadUri, localPath);
                    _logger.ErrorFormat("Download => {0}", ex.ToString());
                }
                _cacheMgr.RemoveCachedAgent(av.Version);
                return false;
            }

            if (_logger.IsDebugEnabled)
                _logger.Debug("Download => Finished downloading");

            return true;
        }

        /// <summary>
        /// Deletes files with localPath's file name from the probe share and repository folders.
        /// Failures are only logged, so the download still goes ahead.
        /// </summary>
        private void DeleteOldVersionFiles(string localPath)
        {
            try
            {
                // The outer catch covers failures resolving the folders, and the inner one covers
                // the deletes.
                string agentPath = Path.Combine(Utility.GetProbeShareFolder(), Path.GetFileName(localPath));
                
                try
                {
                    _logger.GlobalTrace("Deleting (on download of new version from server):" + agentPath);
                    if (File.Exists(agentPath))
                    {
                        // If this delete fails, the repository file is not deleted either.
                        File.Delete(agentPath);
                        _logger.GlobalTraceFormat("Deleted: {0}", agentPath);
                    }

                    string datamodelPath = Path.Combine(Utility.GetRepositoryFolder(), Path.GetFileName(localPath));
                    if (File.Exists(datamodelPath))
                    {
                        File.Delete(datamodelPath);
                        _logger.GlobalTraceFormat("Deleted: {0}", datamodelPath);
                    }
                }
                catch (Exception hlex)
                {
                    if (_logger.IsWarnEnabled)
                        _logger.WarnFormat("Failed to delete old hard link in NAShare after agent download: {0}", hlex.Message);
                }
            }
            catch (Exception)
            {
                if (_logger.IsWarnEnabled)
                    _logger.Warn("Failed to create hard link in NAShare after agent download.");
            }
        }

        /// <summary>
        /// Get agent information from server or remoting
        /// </summary>
        /// <param name="remoting">output</param>
        /// <returns>NAgentVersion from server or remoting</returns>
        private NAgentVersion GetInfoFromServerOrRemoting(out bool remoting)
        {
            // A remote descriptor, when present, takes precedence over the server.
            remoting = _rfd != null;
            NAgentVersion av = (_rfd != null) ? GetInfoFromRemoting() : GetInfoFromServer();
            if (av == null)
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error("GetInfoFromServerOrRemoting => Null NAgentVersion object");

                return null;
            }

            if (!av.IsValid())
            {
                if (_logger.IsErrorEnabled)
                    _logger.Error("GetInfoFromServerOrRemoting => Invalid NAgentVersion object");

                return null;
            }

            return av;
        }

        /// <summary>
        /// Get agent information from remoting
        /// </summary>
        /// <returns>NAgentVersion from remoting</returns>
        private NAgentVersion GetInfoFromRemoting()
        {
            // _rfd is cleared even when conversion fails, so a bad descriptor is not used twice.
            var av = ConvertFileDescriptorToNAgentVersion(ref _rfd);

            // use server version next time 
            _rfd = null;
            return av;
        }

        /// <summary>
        /// Get agent information from server
        /// </summary>
        /// <returns>NAgentVersion from server</returns>
        internal NAgentVersion GetInfoFromServer()
        {
            // Only the first returned config is read. Entries without values and unknown keys are
            // ignored, so fields that are not sent keep their defaults.
            T_Config[] tConfigs = ServerProxy.Instance.GetConfig(new []{"AgentCaching"});
            if (_logger.IsDebugEnabled) _logger.Info("GetInfoFromServer => GetConfig() being called");
            if (tConfigs == null || tConfigs.Length < 1)
            {
                if (_logger.IsErrorEnabled) _logger.Error("GetInfoFromServer => GetConfig() call failed");
                return null;
            }

            NAgentVersion av = new NAgentVersion();
            T_Config tConfig = tConfigs[0];
            foreach (T_Config tc in tConfig.complexValues)
            {
                if ((tc.values == null) || (tc.values.Length < 1))
                    continue;

                switch (tc.key1)
                {
                    case "Version":
                        av.Version = tc.values[0];
                        continue;
                    case "DownloadURI":
                        av.DownloadUri = tc.values[0];
                        continue;
                    case "SHA1Digest":
                        av.Checksum = tc.values[0];
                        continue;
                    case "Filename":
                        av.FileName = tc.values[0];
                        continue;
                    case "Filesize":
                        // A size that does not parse becomes 0.
                        av.FileSize = ConvertStringToLong(tc.values[0]);
                        continue;
                }
            }

            if (_logger.IsWarnEnabled) _logger.Info("Calling UpdateCachedAgentData");
            // Runs before the caller's IsValid check, so it receives the values even when they are
            // incomplete.
            new NAPreInstallerChanges(_logger).UpdateCachedAgentData(av.Version, av.Checksum);
            return av;
        }

        /// <summary>
        /// Callback when config value changes
        /// </summary>
        /// <param name="key">configuration key</param>
        /// <param name="value">value</param>
        private void OnServerVersionReceived(String key, String value)
        {
            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("OnServerVersionChanged => Received key: \"{0}\" value: {1}", key, value);

            // The received value is passed on as the version.
            new NAPreInstallerChanges(_logger).UpdateCachedAgentData(value);

            // reinitialise cache as we now need to check if new version of NAgent was received
           InitAsync();
        }

        /// <summary>
        /// Callback on retry timer
        /// </summary>
        /// <param name="sender">object handle</param>
        /// <param name="e">ElapsedEvent argument</param>
        private void OnRetryTimer(Object sender, ElapsedEventArgs e)
        {
            if (_logger.IsDebugEnabled)
                _logger.Debug("OnRetryTimer => Started");

            InitAsync();
        }

        /// <summary>
        /// Start retry timer
        /// </summary>
        private void StartRetryTimer()
        {
            // An existing timer is stopped and replaced, so at most one retry is pending.
            if (IsRetryTimerActive()) StopRetryTimer();

            // 15 * 60 * 1000 = 900,000 ms.
            _timer = new System.Timers.Timer(RetryDownloadTimeInMins * 60 * 1000); //15 minutes
            // Fires once. A further retry needs another failed run to start it.
            _timer.AutoReset = false;
            _timer.Elapsed += OnRetryTimer;
            _timer.Start();

            if (_logger.IsDebugEnabled)
                _logger.Debug("StartRetryTimer => Retry timer started");
        }

        /// <summary>
        /// Stop retry timer
        /// </summary>
        private void StopRetryTimer()
        {
            if (IsRetryTimerActive())
            {
                _timer.Stop();
                _timer = null;

                if (_logger.IsDebugEnabled)
                    _logger.Debug("StopRetryTimer => Retry timer stopped");
            }
        }

        /// <summary>
        /// Check if retry timer is active
        /// </summary>
        /// <returns>true=active false=not active</returns>
        private bool IsRetryTimerActive()
        {
            if (_timer == null) return false;
            return true;
        }

        /// <summary>
        /// Replace \'s to /'s and trim extra /'s and trailing slashes
        /// ex: ////root//Application/NAgent/  =>  root//Application/NAgent
        /// </summary>
        /// <param name="path">path to clean</param>
        /// <returns>cleaned path</returns>
        private string CleanPath(string path)
        {
            // Only leading and trailing slashes are trimmed, and a null path throws.
            path = path.Replace('\\', '/');
            path = path.Trim('/');
            return path;
        }

        /// <summary>
        /// Convert string to long
        /// </summary>
        /// <param name="value">value to convert</param>
        /// <returns>long value</returns>
        private long ConvertStringToLong(string value)
        {
            // A null value yields 0. Text that is not a whole number, or is outside the long
            // range, throws and yields 0 through the catch.
            try
            {
                return Convert.ToInt64(value);
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                    _logger.ErrorFormat("ConvertStringToLong => Failed to convert long to string. {0}", ex.ToString());
            }
            return 0;
        }
        #endregion
    }
}    // end of namespace
