using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Watchdog of the agent's long-running threads. A thread is registered under a unique name
    /// and runs once watching starts. A thread started with a ParameterizedThreadStart gets a
    /// PingDelegate as its argument and must ping at least every PingMaxIntervalMilliseconds;
    /// others may ping by name (Ping). While Start has the watchdog running, a watched thread
    /// that has ended or has missed its ping is aborted and started again.
    /// </summary>
    public class CriticalThreads
    {
        /// <summary>
        /// Reports the calling thread as alive.
        /// </summary>
        public delegate void PingDelegate();

        private const int CHECK_INTERVAL_MILLISECONDS = 1000;

        private static readonly CriticalThreads instance = new CriticalThreads();

        private readonly object threadsLock = new object();
        private readonly Dictionary<string, ThreadInfo> threads = new Dictionary<string, ThreadInfo>();
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread watchdogThread;
        private AgentLog logger;

        private CriticalThreads()
        {
        }

        public static CriticalThreads Instance
        {
            get { return instance; }
        }

        public AgentLog Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        /// <summary>
        /// Registers a thread that is handed a PingDelegate and has to ping within
        /// pingMaxIntervalMilliseconds while it is watched.
        /// </summary>
        /// <exception cref="ArgumentException">the name is already used</exception>
        public IThreadInfo AddThread(ParameterizedThreadStart start, string name, int pingMaxIntervalMilliseconds)
        {
            if (start == null)
            {
                throw new ArgumentNullException("start");
            }
            return Register(new ThreadInfo(this, name, start, null, pingMaxIntervalMilliseconds));
        }

        /// <summary>
        /// Registers a thread without a ping deadline: while watched, it is only restarted when it
        /// has ended.
        /// </summary>
        /// <exception cref="ArgumentException">the name is already used</exception>
        public IThreadInfo AddThread(ThreadStart start, string name)
        {
            if (start == null)
            {
                throw new ArgumentNullException("start");
            }
            return Register(new ThreadInfo(this, name, null, start, 0));
        }

        private IThreadInfo Register(ThreadInfo info)
        {
            if (string.IsNullOrEmpty(info.Name))
            {
                throw new ArgumentException("A critical thread needs a name.", "name");
            }
            lock (threadsLock)
            {
                if (threads.ContainsKey(info.Name))
                {
                    throw new ArgumentException("The critical thread name '" + info.Name + "' is already used.", "name");
                }
                threads.Add(info.Name, info);
            }
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.DebugFormat("CriticalThreads: registered thread '{0}' (ping interval {1} ms)", info.Name, info.PingMaxIntervalMilliseconds);
            }
            return info;
        }

        /// <summary>
        /// Reports the thread registered under this name as alive. A name that is not registered
        /// (a thread that is not critical) is ignored.
        /// </summary>
        public void Ping(string name)
        {
            if (name == null)
            {
                return;
            }
            ThreadInfo info;
            lock (threadsLock)
            {
                threads.TryGetValue(name, out info);
            }
            if (info != null)
            {
                info.Ping();
            }
        }

        /// <summary>
        /// Starts the watchdog.
        /// </summary>
        public void Start()
        {
            lock (threadsLock)
            {
                if (watchdogThread != null && watchdogThread.IsAlive)
                {
                    return;
                }
                stopEvent.Reset();
                watchdogThread = new Thread(new ThreadStart(Watch));
                watchdogThread.Name = "CriticalThreads";
                watchdogThread.IsBackground = true;
                watchdogThread.Start();
            }
            if (logger != null && logger.IsInfoEnabled)
            {
                logger.Info("CriticalThreads: watchdog started");
            }
        }

        /// <summary>
        /// Stops the watchdog and aborts every registered thread.
        /// </summary>
        public void Stop()
        {
            Thread watchdog;
            List<ThreadInfo> all;
            lock (threadsLock)
            {
                watchdog = watchdogThread;
                watchdogThread = null;
                all = new List<ThreadInfo>(threads.Values);
            }
            stopEvent.Set();
            if (watchdog != null && watchdog != Thread.CurrentThread)
            {
                watchdog.Join(CHECK_INTERVAL_MILLISECONDS * 5);
            }
            foreach (ThreadInfo info in all)
            {
                info.Abort();
            }
            if (logger != null && logger.IsInfoEnabled)
            {
                logger.Info("CriticalThreads: watchdog stopped, " + all.Count + " thread(s) aborted");
            }
        }

        private void Watch()
        {
            while (!stopEvent.WaitOne(CHECK_INTERVAL_MILLISECONDS, false))
            {
                List<ThreadInfo> all;
                lock (threadsLock)
                {
                    all = new List<ThreadInfo>(threads.Values);
                }
                foreach (ThreadInfo info in all)
                {
                    try
                    {
                        info.Check();
                    }
                    catch (Exception e)
                    {
                        if (logger != null && logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat("CriticalThreads: restarting thread '{0}' failed: {1}", info.Name, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One registered thread.
        /// </summary>
        private class ThreadInfo : IThreadInfo
        {
            private readonly CriticalThreads owner;
            private readonly string name;
            private readonly ParameterizedThreadStart parameterizedStart;
            private readonly ThreadStart start;
            private readonly object infoLock = new object();
            private Thread thread;
            private bool watching;
            private DateTime lastPingUtc = DateTime.UtcNow;
            private int pingMaxIntervalMilliseconds;

            public ThreadInfo(CriticalThreads owner, string name, ParameterizedThreadStart parameterizedStart, ThreadStart start, int pingMaxIntervalMilliseconds)
            {
                this.owner = owner;
                this.name = name;
                this.parameterizedStart = parameterizedStart;
                this.start = start;
                this.pingMaxIntervalMilliseconds = pingMaxIntervalMilliseconds;
            }

            public string Name
            {
                get { return name; }
            }

            public int PingMaxIntervalMilliseconds
            {
                get { return pingMaxIntervalMilliseconds; }
                set { pingMaxIntervalMilliseconds = value; }
            }

            public void Ping()
            {
                lock (infoLock)
                {
                    lastPingUtc = DateTime.UtcNow;
                }
            }

            /// <summary>
            /// Starts the thread unless it is running already.
            /// </summary>
            public void StartThread()
            {
                lock (infoLock)
                {
                    if (thread != null && thread.IsAlive)
                    {
                        return;
                    }
                    lastPingUtc = DateTime.UtcNow;
                    if (parameterizedStart != null)
                    {
                        thread = new Thread(parameterizedStart);
                        thread.Name = name;
                        thread.IsBackground = true;
                        thread.Start(new PingDelegate(Ping));
                    }
                    else
                    {
                        thread = new Thread(start);
                        thread.Name = name;
                        thread.IsBackground = true;
                        thread.Start();
                    }
                }
            }

            /// <summary>
            /// Starts the thread if needed and has the watchdog keep it alive.
            /// </summary>
            public void StartWatching()
            {
                StartThread();
                lock (infoLock)
                {
                    lastPingUtc = DateTime.UtcNow;
                    watching = true;
                }
            }

            public void StopWatching()
            {
                lock (infoLock)
                {
                    watching = false;
                }
            }

            /// <summary>
            /// Stops watching and aborts the thread (also when called from the thread itself).
            /// </summary>
            public void Abort()
            {
                Thread toAbort;
                lock (infoLock)
                {
                    watching = false;
                    toAbort = thread;
                }
                if (toAbort != null && toAbort.IsAlive)
                {
                    toAbort.Abort();
                }
            }

            /// <summary>
            /// Interrupts the thread if it is running; false when there was nothing to interrupt.
            /// </summary>
            public bool Interrupt()
            {
                Thread toInterrupt;
                lock (infoLock)
                {
                    toInterrupt = thread;
                }
                if (toInterrupt == null || !toInterrupt.IsAlive)
                {
                    return false;
                }
                toInterrupt.Interrupt();
                return true;
            }

            /// <summary>
            /// Called by the watchdog: restarts a watched thread that has ended or stopped pinging.
            /// </summary>
            public void Check()
            {
                string reason = null;
                Thread hung = null;
                lock (infoLock)
                {
                    if (!watching)
                    {
                        return;
                    }
                    if (thread == null || !thread.IsAlive)
                    {
                        reason = "has ended";
                    }
                    else if (pingMaxIntervalMilliseconds > 0
                        && (DateTime.UtcNow - lastPingUtc).TotalMilliseconds > pingMaxIntervalMilliseconds)
                    {
                        reason = "has not pinged since " + lastPingUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                        hung = thread;
                    }
                }
                if (reason == null)
                {
                    return;
                }

                AgentLog log = owner.Logger;
                if (log != null && log.IsErrorEnabled)
                {
                    log.ErrorFormat("CriticalThreads: thread '{0}' {1}; restarting it", name, reason);
                }
                if (hung != null)
                {
                    hung.Abort();
                    hung.Join(CHECK_INTERVAL_MILLISECONDS * 5);
                }
                lock (infoLock)
                {
                    if (!watching)
                    {
                        return;
                    }
                }
                StartThread();
            }
        }
    }
}
