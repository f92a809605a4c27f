using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Generic variant: the task handler gets the completion notification and can report a TResult
    /// through it.
    /// </summary>
    public class TriggeredThreadUsingDelegates<TResult>
    {
        /// <summary>
        /// The handler receives the item's notification, which may be null.
        /// </summary>
        public delegate void GenericExecuteTaskDelegate(Object arg, Notification<TResult> completeNotification);

        public event GenericExecuteTaskDelegate ExecuteTask;

        private Object qLock = new Object();
        private Queue<QueueItem> q = new Queue<QueueItem>();
        private AutoResetEvent eventTrigger;
        private IThreadInfo workerThread;
        private AgentLog logger;
        private Object lockEnqueue = new Object();
        private int maxQueueSize = 100;

        /// <summary>
        /// creates a new instance of the TriggeredThreadUsingDelegates class
        /// </summary>
        /// <param name="threadName">the New thread Name</param>
        public TriggeredThreadUsingDelegates(string threadName)
        {
            this.eventTrigger = new AutoResetEvent(false);
            // As in the non-generic class: the thread is registered with a one-hour watch value
            // and starts only with Start.
            this.workerThread = CriticalThreads.Instance.AddThread(new ParameterizedThreadStart(ThreadMethod), threadName, 1000 * 3600);
        }

        /// <summary>
        /// sets the logger
        /// </summary>
        public AgentLog Logger
        {
            set
            {
                logger = value;
            }
        }

        /// <summary>
        /// ThreadMethod the actual thread processing happens inside this method
        /// </summary>
        /// <param name="obj">null or an instance of a CriticalThreads.PingDelegate</param>
        private void ThreadMethod(Object obj)
        {
            CriticalThreads.PingDelegate pd = null;

            // Unlike the non-generic class, the ping delegate is not kept, so there is no Ping
            // method here.
            if (obj is CriticalThreads.PingDelegate)
            {
                pd = (CriticalThreads.PingDelegate)obj;
            }

            QueueItem item = null;           
            Object argument = null;
            bool hasItem = false;
            // cn is kept across passes but reassigned whenever an item is taken, so the handler
            // always gets the current item's notification.
            Notification<TResult> cn = null;

            try
            {
                while (true)
                {
                    if (pd != null)
                        pd();

                    argument = null;
                    hasItem = false;
                    try
                    {
                        lock (this.qLock)
                        {
                            if (this.q.Count > 0)
                            {
                                // Peeked and not removed, so the item counts as pending until it
                                // finishes.
                                item = this.q.Peek();
                                argument = item.Arg;
                                cn = item.CompleteNotification;
                                hasItem = true;
                            }
                        }
                        if (hasItem)
                        {
                            bool reported = false;
                            Notification<TResult> itemNotification = cn;
                            try
                            {
                                if (this.ExecuteTask != null)
                                    this.ExecuteTask(argument, itemNotification == null ? null : (Notification<TResult>)(result => { reported = true; itemNotification(result); }));
                            }
                            finally
                            {
                                // This runs after the handler, even if it throws, and passes
                                // default(TResult) only when the handler reported no result
                                // itself, so a reported result is not followed by a default one.
                                try
                                {
                                    if (item.CompleteNotification != null && !reported)
                                        item.CompleteNotification(default(TResult));
                                }
                                finally
                                {
                                    lock (this.qLock)
                                    {
                                        // Removes the item that was processed. This class has no
                                        // EnqueueReplace, so the head is always that item.
                                        if (this.q.Count > 0)
                                            this.q.Dequeue();
                                    }
                                }
                            }
                        }

                        lock (this.qLock)
                        {
                            if (this.q.Count > 0)
                            {
                                // Pending work is taken at once without waiting.
                                continue;
                            }
                        }

                        
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so that an abort from Stop ends the loop instead of being
                        // logged.
                        throw;
                    }
                    catch (Exception e)
                    {
                        if (this.logger != null && this.logger.IsErrorEnabled)
                            this.logger.ErrorFormat("ThreadMethod() caught an Exception: {0}", e);
                        lock (this.qLock)
                        {
                            if (this.q.Count > 0)
                                continue;
                        }
                    }
                    // Don't proceed until something has been queued.
                    // Then perform that action and immediately go back and check again to
                    // see if something else has been queued, if not wait until something else        
                    // has been queued                  
                    eventTrigger.WaitOne((1000 * 60 * 5), false);
                }
            }
            catch (ThreadAbortException tae)
            {
                if(this.logger != null && this.logger.IsDebugEnabled)
                    this.logger.DebugFormat("ThreadMethod() caught a ThreadAbortException: {0}", tae);
            }
            catch (Exception e)
            {
                if(this.logger != null && this.logger.IsErrorEnabled)
                    this.logger.ErrorFormat("ThreadMethod() caught an exception: {0}", e);
            }
            finally
            {
                if (this.logger != null && this.logger.IsInfoEnabled)
                    this.logger.Info("TriggeredThreadUsingDelegates ThreadMethod() is terminating");
            }
        }

        /// <summary>
        /// start the thread
        /// </summary>
        public void Start()
        {
            workerThread.StartWatching();
        }

        /// <summary>
        /// stop the thread
        /// </summary>
        public void Stop()
        {
            if (this.logger != null && this.logger.IsDebugEnabled)
                this.logger.Debug("Stop() Begin");
            workerThread.Abort();
            if(this.logger != null && this.logger.IsDebugEnabled)
                this.logger.Debug("Stop() End");
        }

        /// <summary>
        /// Enqueue a notification to be called when this item has completed processing
        /// </summary>
        /// <param name="arg">the argument to ExecuteTask</param>
        /// <param name="completeNotification">the notification</param>
        public void Enqueue(Object arg, Notification<TResult> completeNotification)
        {
            // Both locks are taken in the same order as in the non-generic class.
            lock (this.lockEnqueue)
            {
                bool enqueued = false;
                lock (this.qLock)
                {
                    // The <= check admits one item past the limit: with the default of 100, up to
                    // 101 items fit. A refused item's notification never runs.
                    if (this.q.Count <= this.maxQueueSize)
                    {
                        this.q.Enqueue(new QueueItem(arg, completeNotification));
                        enqueued = true;
                    }
                    else if (this.logger != null && this.logger.IsWarnEnabled)
                        this.logger.Warn("Cannot perform this Enqueue operation; the internal Queue has reached its limit.");
                }
                if (enqueued)
                    this.eventTrigger.Set();
            }
        }

        /// <summary>
        /// Enqueue
        /// </summary>
        /// <param name="arg">the argument to pass to ExecuteTask</param>
        public void Enqueue(Object arg)
        {
            this.Enqueue(arg, null);
        }

        /// <summary>
        /// PendingItems
        /// </summary>
        public int PendingItems
        {
            get
            {
                int pendingItems;
                lock (this.qLock)
                {
                    pendingItems = this.q.Count;
                }
                return pendingItems;
            }
        }

        /// <summary>
        /// limit this thread to this max queue size
        /// </summary>
        public int MaxQueueSize
        {
            get
            {
                return this.maxQueueSize;
            }
            set
            {
                // Not validated; it takes effect at the next Enqueue.
                this.maxQueueSize = value;
            }
        }

        /// <summary>
        /// Simple struct to manage enqueued items
        /// </summary>
        private class QueueItem
        {
            private Object arg;
            private Notification<TResult> completeNotification;

            /// <summary>
            /// Arg
            /// </summary>
            public Object Arg {
                get { return this.arg; }
                set { this.arg = value; }
            }

            /// <summary>
            /// CompleteNotification
            /// </summary>
            public Notification<TResult> CompleteNotification {
                get { return this.completeNotification; }
                set { this.completeNotification = value; }
            }

            /// <summary>
            /// creates a new instance of the Arg class
            /// </summary>
            /// <param name="arg">Arg</param>
            /// <param name="completeNotification">completeNotification</param>
            public QueueItem(Object arg, Notification<TResult> completeNotification)
            {
                this.arg = arg;
                this.completeNotification = completeNotification;
            }
        }
    }
}
