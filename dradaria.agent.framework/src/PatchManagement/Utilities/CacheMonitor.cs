/*
 * Chooses which probe host serves patch downloads, using one shared instance. FindNewCacheSource
 * sends Hello to every probe listed in ApplianceConfig and keeps the fastest one that responds.
 * CacheSourceChanged fires only when the chosen host actually changes. A one-shot timer re-checks
 * the source every five minutes, and the CacheSource getter re-checks on every read. Both do so
 * under _lock, so probing never overlaps. GetCache turns the current host into an UpdateService
 * client.
 */
using System;
using System.Net;
using System.Text;
using System.Timers;
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.framework.PatchManagement.Managers;

namespace dradaria.agent.framework.PatchManagement.Utilities
{
    public class CacheMonitor : IDisposable
    {
        /// <summary>
        /// cacheSource is the newly selected host address, or null when no probe is usable.
        /// </summary>
        public delegate void CacheSourceChangedHandler(object sender, string cacheSource);
        public event CacheSourceChangedHandler CacheSourceChanged;

        /// <summary>
        /// Created eagerly; the private constructor means Instance is the only way to reach it.
        /// </summary>
        private static readonly CacheMonitor Object = new CacheMonitor();
        private readonly AgentLog _logger;
        private readonly System.Timers.Timer _timer;
        private string _source;
        /// <summary>
        /// Guards _source. Reads, writes and the timer's network probing all hold it, so a reader
        /// can block for several 15-second timeouts while probes run.
        /// </summary>
        private readonly object _lock;

        private CacheMonitor()
        {
            _logger = new AgentLog(log4net.LogManager.GetLogger(typeof(CacheMonitor)));
            _logger.SetRegularLayout(new log4net.Layout.PatternLayout("[%thread] %d %-5p %m%n"));
            _logger.SetTraceLayout(new log4net.Layout.PatternLayout("[%thread] %d <<*>> %m%n"));
            _logger.Trace("<---------------------------- Patch Cache Monitor Started ------------------------->");

            _lock = new object();
            const double interval = 300000; // 5 mins
            // 300000 ms is five minutes. With AutoReset false each start fires once, and OnTimer
            // re-enables the timer itself.
            _timer = new System.Timers.Timer(interval);
            _timer.Elapsed += OnTimer;
            _timer.AutoReset = false;
            // Nothing is checked until Start is called.
            _timer.Enabled = false;
        }

        public static CacheMonitor Instance
        {
            get { return Object; }
        }

        public void Start()
        {
            _logger.Trace("Started cache monitoring");
            _timer.Enabled = true;
        }

        public void Stop()
        {
            if (!_timer.Enabled)
            {
                return;
            }
            _logger.Trace("Stopped cache monitoring");
            _timer.Enabled = false;
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Reading CacheSource may probe the network first. Returns null when no source exists or
        /// the address fails to parse. Each call creates a new client with a 15-second timeout.
        /// </summary>
        public NUSClientPublic.IUpdateService GetCache()
        {
            var sourceLocal = CacheSource;
            if (sourceLocal == null)
            {
                return null;
            }
            try
            {
                var ip = IPAddress.Parse(sourceLocal);
                const int timeout = 15000; // 15 secs
                var service = new NUSClientPublic.UpdateService(ip, timeout);
                return service;
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("GetCache => Couldn't create update service instance. {0}", e);
                return null;
            }
        }

        public string CacheSource
        {
            get
            {
                lock (_lock)
                {
                    // A stored host is returned only after a successful Hello. Otherwise every
                    // probe is tried again, and the result may be null.
                    if (_source != null && VerifyExistingSource())
                    {
                        return _source;
                    }
                    FindNewCacheSource();
                    return _source;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Empty strings are stored as null. The setter neither verifies the host nor
                    // raises CacheSourceChanged.
                    _source = string.IsNullOrEmpty(value) ? null : value;
                }
            }
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            // Disabling and re-enabling at the end restarts the countdown. The next check
            // therefore runs five minutes after this one finishes, not after it started.
            _timer.Enabled = false;
            lock (_lock)
            {
                _logger.TraceFormat("Verifying cache source. Existing cache source [{0}]", _source ?? "Null");

                // check to avoid HTTP conflict, only one HTTP operation is allowed
                if (InstallMngr.Instance.IsBusy)
                {
                    // Skipped checks are not retried early; the next attempt waits for the
                    // following tick.
                    _logger.Trace("Install is in progress. Skipping verifying cache source");
                }
                else if (string.IsNullOrEmpty(_source))
                {
                    FindNewCacheSource();
                }
                else if (!VerifyExistingSource())
                {
                    FindNewCacheSource();
                }
            }
            _timer.Enabled = true;
        }

        private void FindNewCacheSource()
        {
            // A failure reading ApplianceConfig leaves probes null, which is handled the same as
            // an empty probe list.
            HostVersionPair<string, string>[] probes = null;
            try
            {
                probes = ApplianceConfig.Instance.ProbeVersions.ToArray();
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("FindNewCacheSource => Couldn't get probe list from appliance config. {0}", e);
            }
            if (probes == null || probes.Length <= 0)
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("There is no probe in appliance config");
                // The event fires only if a source was selected before. An already-null source
                // stays null silently.
                if (_source != null)
                {
                    _logger.Trace("Cache [Null] selected as download source");
                    if (CacheSourceChanged != null)
                    {
                        CacheSourceChanged(this, null);
                    }
                    _source = null;
                }
                return;
            }

            var builder = new StringBuilder();
            for (int i = 0; i < probes.Length; i++)
            {
                builder.AppendFormat("[{0},{1}] ", probes[i].Host, probes[i].Version);
            }
            _logger.TraceFormat("All probes in appliance config {0}", builder);

            // Keeps the shortest Hello time seen so far and its index. Example: A takes 0.8 s, B
            // throws, C takes 0.3 s, so index becomes 2 and C is chosen. Because the comparison is
            // strict, a tie keeps the earlier probe.
            double? lastConnectionTime = null;
            int? index = null;
            for (int i = 0; i < probes.Length; i++)
            {
                try
                {
                    // Host must be an IP literal. A host name throws here and is skipped like an
                    // unreachable probe.
                    var ip = IPAddress.Parse(probes[i].Host);
                    var st = DateTime.Now;
                    const int timeout = 15000; // 15 secs
                    var service = new NUSClientPublic.UpdateService(ip, timeout);
                    service.Hello();
                    var et = DateTime.Now;
                    // The timing covers creating the client plus Hello, measured with wall-clock
                    // DateTime.Now.
                    var consumingTime = (et - st).TotalSeconds;
                    _logger.TraceFormat("Cache [{0}] took [{1}] seconds", probes[i].Host, consumingTime);
                    if (lastConnectionTime != null)
                    {
                        if (consumingTime < lastConnectionTime)
                        {
                            lastConnectionTime = consumingTime;
                            index = i;
                        }
                    }
                    else
                    {
                        lastConnectionTime = consumingTime;
                        index = i;
                    }
                }
                catch (Exception e)
                {
                    if (_logger.IsWarnEnabled) _logger.WarnFormat("Could not connect to cache [{0}]. {1}", probes[i].Host, e.Message);
                }
            }
                        
            // save current cache source
            var lastSource = _source;
            // The event fires for null to host, host to null, or one host to a different host
            // (ordinal comparison). Re-selecting the same host raises nothing.
            _source = index == null ? null : probes[index.Value].Host;
            if (lastSource == null)
            {
                if (_source != null)
                {
                    _logger.TraceFormat("Cache [{0}] selected as download source", _source);
                    if (CacheSourceChanged != null)
                    {
                        CacheSourceChanged(this, _source);
                    }
                }
            }
            else if (_source == null)
            {
                _logger.Trace("Cache [Null] selected as download source");
                if (CacheSourceChanged != null)
                {
                    CacheSourceChanged(this, null);
                }
            }
            else if (string.CompareOrdinal(lastSource, _source) != 0)
            {
                _logger.TraceFormat("Cache [{0}] selected as download source", _source);
                if (CacheSourceChanged != null)
                {
                    CacheSourceChanged(this, _source);
                }
            }
            _logger.TraceFormat("");
        }

        /// <summary>
        /// Any exception, including a parse failure of _source, counts as unreachable. Callers
        /// invoke it only with a non-null _source while holding _lock.
        /// </summary>
        private bool VerifyExistingSource()
        {
            try
            {
                var ip = IPAddress.Parse(_source);
                const int timeout = 15000; // 15 secs
                NUSClientPublic.UpdateService service = new NUSClientPublic.UpdateService(ip, timeout);
                service.Hello();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
