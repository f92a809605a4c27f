using System;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Interval timer that runs Elapsed on a thread of its own, one call at a time. The interval
    /// counts from the end of the previous call, so calls never overlap and a handler may change
    /// Interval, AutoReset or Enabled for the next round. Changing Interval or Enabled restarts
    /// the wait. With AutoReset false the timer disables itself after one call.
    /// </summary>
    public class TimerReplacement : IDisposable
    {
        private readonly string name;
        private readonly AgentLog logger;
        private readonly object timerLock = new object();
        private readonly Thread timerThread;
        private int interval;
        private bool enabled;
        private bool autoReset = true;
        private bool disposed;
        private int changes;

        public event IntervalElapsedEventHandler Elapsed;

        /// <summary>
        /// Creates a disabled timer.
        /// </summary>
        /// <param name="name">name of the timer thread</param>
        /// <param name="logger">logs failures of the handlers</param>
        /// <param name="interval">interval in milliseconds</param>
        public TimerReplacement(string name, AgentLog logger, int interval)
        {
            if (interval <= 0)
            {
                throw new ArgumentOutOfRangeException("interval", interval, "The interval must be positive.");
            }
            this.name = name;
            this.logger = logger;
            this.interval = interval;
            timerThread = new Thread(new ThreadStart(Run));
            timerThread.Name = "Timer " + name;
            timerThread.IsBackground = true;
            timerThread.Start();
        }

        /// <summary>
        /// Milliseconds between the end of one call and the start of the next.
        /// </summary>
        public int Interval
        {
            get
            {
                lock (timerLock)
                {
                    return interval;
                }
            }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", value, "The interval must be positive.");
                }
                lock (timerLock)
                {
                    interval = value;
                    changes++;
                    Monitor.PulseAll(timerLock);
                }
            }
        }

        public bool AutoReset
        {
            get
            {
                lock (timerLock)
                {
                    return autoReset;
                }
            }
            set
            {
                lock (timerLock)
                {
                    autoReset = value;
                }
            }
        }

        public bool Enabled
        {
            get
            {
                lock (timerLock)
                {
                    return enabled;
                }
            }
            set
            {
                lock (timerLock)
                {
                    if (disposed && value)
                    {
                        throw new ObjectDisposedException("TimerReplacement " + name);
                    }
                    if (enabled != value)
                    {
                        enabled = value;
                        changes++;
                        Monitor.PulseAll(timerLock);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the timer for good; a call that is running finishes.
        /// </summary>
        public void Dispose()
        {
            lock (timerLock)
            {
                disposed = true;
                enabled = false;
                changes++;
                Monitor.PulseAll(timerLock);
            }
        }

        private void Run()
        {
            while (true)
            {
                lock (timerLock)
                {
                    // Waits until the timer is enabled and a whole interval has passed without
                    // a change of Interval or Enabled.
                    bool due = false;
                    while (!due)
                    {
                        if (disposed)
                        {
                            return;
                        }
                        if (!enabled)
                        {
                            Monitor.Wait(timerLock);
                            continue;
                        }
                        int seen = changes;
                        Monitor.Wait(timerLock, interval);
                        due = seen == changes && enabled && !disposed;
                    }
                    if (!autoReset)
                    {
                        enabled = false;
                    }
                }

                try
                {
                    IntervalElapsedEventHandler handler = Elapsed;
                    if (handler != null)
                    {
                        handler();
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    if (logger != null && logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("Timer '{0}': Elapsed handler failed: {1}", name, e);
                    }
                }
            }
        }
    }
}
