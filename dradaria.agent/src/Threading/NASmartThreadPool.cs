/*
 * Runs queued callback-and-state pairs on background worker threads, with one lazily created pool
 * per process. The work queue, thread list, active count and shutdown flag are all guarded by a
 * lock on the queue. Workers wait on that lock's monitor, take one item, run it outside the lock
 * and then lower the active count. Shutdown wakes every worker so it exits, then clears the static
 * instance so a later create call builds a new pool.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.Threading
{
    /// <summary>
    /// The thread pool of the local asset discovery: work items queued to it run on up to
    /// maxThreads threads. There is one pool per process; GetNASThreadPool creates it on request
    /// and otherwise returns the one that exists (or null).
    /// </summary>
    public class NASmartThreadPool
    {
        private static readonly object poolLock = new object();
        private static NASmartThreadPool pool;

        private readonly AgentLog logger;
        private readonly int maxThreads;
        private readonly Queue<KeyValuePair<WaitCallback, object>> workItems = new Queue<KeyValuePair<WaitCallback, object>>();
        private readonly List<Thread> threads = new List<Thread>();
        private int activeThreads;
        private bool shutdown;

        private NASmartThreadPool(int minThreads, int maxThreads, AgentLog logger)
        {
            this.logger = logger;
            // The limit is at least 1 and never below minThreads: min 5 and max 2 give 5, while
            // min 0 and max 0 give 1.
            this.maxThreads = Math.Max(1, Math.Max(minThreads, maxThreads));
            // A negative minThreads starts no threads, so the first queued item creates one.
            for (int i = 0; i < Math.Max(0, minThreads); i++)
            {
                this.AddThread();
            }
        }

        /// <summary>
        /// The pool; with create set it is made (with the given thread limits) when there is none.
        /// </summary>
        public static NASmartThreadPool GetNASThreadPool(bool create, int minThreads, int maxThreads, AgentLog logger)
        {
            lock (poolLock)
            {
                if (pool == null && create)
                {
                    pool = new NASmartThreadPool(minThreads, maxThreads, logger);
                }
                return pool;
            }
        }

        /// <summary>
        /// Number of work items running now.
        /// </summary>
        public int ActiveThreads
        {
            get { lock (this.workItems) { return this.activeThreads; } }
        }

        public void QueueWorkItem(WaitCallback callback, object state)
        {
            lock (this.workItems)
            {
                if (this.shutdown)
                {
                    // Once shut down, this pool never accepts work again.
                    throw new InvalidOperationException("The thread pool is shut down.");
                }
                this.workItems.Enqueue(new KeyValuePair<WaitCallback, object>(callback, state));
                // A thread is added only when the existing ones cannot cover the running items
                // plus the queued ones. With 2 threads, 1 active and 1 queued, 2 <= 1 is false, so
                // the idle thread takes it. With 2 queued, 2 <= 2 is true, so a third thread
                // starts.
                if (this.threads.Count < this.maxThreads && this.threads.Count <= this.activeThreads + this.workItems.Count - 1)
                {
                    this.AddThread();
                }
                // Waking one worker is enough for one item, and a worker that is not yet waiting
                // sees the queued item before it waits.
                Monitor.Pulse(this.workItems);
            }
        }

        /// <summary>
        /// Drops the queued work items, lets the running ones end and removes the pool.
        /// </summary>
        public void Shutdown()
        {
            lock (this.workItems)
            {
                this.shutdown = true;
                this.workItems.Clear();
                Monitor.PulseAll(this.workItems);
            }
            // Each join waits at most 30 seconds, so a long-running item is left running on its
            // background thread.
            foreach (Thread thread in this.threads.ToArray())
            {
                thread.Join(30000);
            }
            lock (poolLock)
            {
                // Another pool that is already stored is left in place.
                if (pool == this)
                {
                    pool = null;
                }
            }
        }

        private void AddThread()
        {
            Thread thread = new Thread(this.Work);
            thread.IsBackground = true;
            thread.Name = "NASmartThreadPool-" + (this.threads.Count + 1);
            this.threads.Add(thread);
            thread.Start();
        }

        private void Work()
        {
            while (true)
            {
                KeyValuePair<WaitCallback, object> item;
                lock (this.workItems)
                {
                    // The count is rechecked after each wake, since another worker may have taken
                    // the item first.
                    while (this.workItems.Count == 0 && !this.shutdown)
                    {
                        Monitor.Wait(this.workItems);
                    }
                    if (this.shutdown)
                    {
                        return;
                    }
                    item = this.workItems.Dequeue();
                    // The count rises before the lock is released, so QueueWorkItem's thread check
                    // already counts this item.
                    this.activeThreads++;
                }
                try
                {
                    item.Key(item.Value);
                }
                catch (Exception e)
                {
                    // The exception is swallowed, so the worker goes on to the next item.
                    if (this.logger != null && this.logger.IsErrorEnabled) { this.logger.Error("NASmartThreadPool: a work item failed.", e); }
                }
                finally
                {
                    lock (this.workItems)
                    {
                        // The count drops in the finally block, so it stays right even when an
                        // item throws.
                        this.activeThreads--;
                    }
                }
            }
        }
    }
}
