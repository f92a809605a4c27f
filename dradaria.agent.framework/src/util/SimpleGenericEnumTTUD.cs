/*
 * Runs tasks, each identified by an enum value, on one worker thread created through
 * CriticalThreads, fed from a single-slot queue. Enqueue fills the slot or throws if it is
 * occupied, and EnqueueReplace empties the slot and then fills it. The worker takes the item under
 * qLock and raises ExecuteTask with its value, then calls the item's notification. After that it
 * rechecks the slot or waits on an AutoResetEvent for up to five minutes. The slot is emptied
 * before execution, so one item can wait while another runs. lockEnqueue orders the enqueuers,
 * while qLock guards only the slot.
 */
using System.Threading;
using System;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.framework.util
{
    public partial class SimpleGenericEnumTTUD<TEnum> : ITTUD<TEnum>
    {
        #region Data Members

        #region SimpleQueueItem
        //=============================================================
        public class QueueItem
        {
            /// <summary>
            /// Value handed to ExecuteTask handlers.
            /// </summary>
            private TEnum arg;
            /// <summary>
            /// Called by the worker after the task, including when a handler throws.
            /// </summary>
            private Notification completeNotification;

            public TEnum Arg
            {
                get
                {
                    return arg;
                }
                set
                {
                    arg = value;
                }
            }

            public Notification CompleteNotification
            {
                get
                {
                    return completeNotification;
                }
                set
                {
                    completeNotification = value;
                }
            }

            public QueueItem(TEnum arg, Notification completeNotification)
            {
                this.arg = arg;
                this.completeNotification = completeNotification;
            }
        }
        //=============================================================
        #endregion 

        SimpleGenericEnumTTUD<TEnum>.QueueItem queuedItem;
        AutoResetEvent      eventTrigger;
        IThreadInfo         workerThread;
        AgentLog            logger;
        public event        ExecuteTaskGenericDelegate      ExecuteTask;
        /// <summary>
        /// Written by the worker and read by Enqueue to decide whether to wait for pickup.
        /// </summary>
        bool taskIsRunning;
        public event EnqueueMergeEventHandler EnqueueMergeHandler;

        private readonly object qLock = new object();
        private readonly object lockEnqueue = new object();
        /// <summary>
        /// Handshake: Enqueue calls Reset and then Wait(5000), and the worker calls Completed just
        /// before it raises ExecuteTask.
        /// </summary>
        private readonly DelegateWait dw_WaitForTaskToRun = new DelegateWait();
        #endregion

        public SimpleGenericEnumTTUD(string threadName)
        {
            // Checked at run time because the type parameter carries no enum constraint; a
            // non-enum type throws ArgumentException.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException(
                    "Type provided must be an Enum.", "TEnum");
            }
            eventTrigger = new AutoResetEvent(false);
            workerThread = CriticalThreads.Instance.AddThread(ThreadMethod, threadName, 3600000);
        }

        public AgentLog Logger
        {
            set
            {
                logger = value;
            }
        }

        #region Thread Routine
        private void ThreadMethod(object obj)
        {
			CriticalThreads.PingDelegate myPing = null;
			// When the argument is a ping delegate, it is called once per loop pass, including
			// after each wait that times out.
			if (obj is CriticalThreads.PingDelegate)
			{
				myPing = (CriticalThreads.PingDelegate)obj;
			}

            SimpleGenericEnumTTUD<TEnum>.QueueItem task = null;
            bool haveTask;
            try
            {
                while (true)
                {
					if (myPing != null)
						myPing();
                    // Collect tasks until there are none left.
                    haveTask = false;

                    try
                    {
                        lock (qLock)
                        {
                            // Taking and clearing the slot under the lock lets a new Enqueue
                            // succeed while this task runs.
                            if (queuedItem != null)
                            {
                                task = queuedItem;
                                queuedItem = null;
                                haveTask = true;
                            }
                        }
                        if (haveTask)
                        {
                            try
                            {
                                // With no handler attached, the item is dropped without running
                                // and Completed is never called, so the Enqueue that added it
                                // waits its full five seconds. The notification still fires.
                                if (ExecuteTask != null)
                                {
                                    taskIsRunning = true;
                                    dw_WaitForTaskToRun.Completed();
                                    ExecuteTask(task.Arg);
                                }
                            }
                            finally
                            {
                                // If a handler throws, this finally still clears the flag and
                                // notifies. The exception then reaches the inner catch, is logged,
                                // and the loop goes on.
                                taskIsRunning = false;
                                if (task.CompleteNotification != null)
                                {
                                    task.CompleteNotification();
                                }
                            }

                        }
                        // Work is all done (for now).  Wait until the event is
                        // set from main thread when new work arrives. 
                        lock (qLock)
                        {
                            // This is safe because task variables are always written by main thread with lock
                            // surrounding write.  Therefore we know that if we identify that there 'is' a task
                            // the task won't be set to null until is is read off the queue.
                            if (queuedItem != null)
                            {
                                // Skips the wait so that an item enqueued during execution runs at
                                // once. The event may also be signalled, which makes a later
                                // WaitOne return right away.
                                continue;
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // Simply allow thread abort to work itself out of the stack
                        throw;
                    }
                    catch (Exception x)
                    {
                        if (logger != null && logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat("ThreadMethod() caught an Exception: {0}", x);
                        }
                    }
                
                    // Returns early when Enqueue sets the event, or after five minutes so the loop
                    // and its ping still run.
                    eventTrigger.WaitOne(300000, false);
                }
            }
            catch (System.Threading.ThreadAbortException tax)
            {
                // A ThreadAbortException is passed on by the inner catch and ends the loop here;
                // the finally block then logs termination.
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("ThreadMethod() caught a ThreadAbortException: {0}", tax);
                }
            }
            catch (Exception x)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ThreadMethod() caught an exception: {0}", x);
                }
            }
            finally
            {
                if (logger != null && logger.IsInfoEnabled)
                {
                    logger.Info("TriggeredThreadUsingDelegates ThreadMethod() is terminating");
                }
            }
        }
        #endregion

        public void Start()
        {
            workerThread.StartWatching();
        }

        public void Stop()
        {
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.Debug("Stop() Begin");
            }

            // Calls Abort on the thread wrapper; no item left waiting in the slot is run or
            // notified here.
            workerThread.Abort();
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.Debug("Stop() End");  
            }
        }

        public void Enqueue(TEnum arg)
        {
            Enqueue(arg, null);
        }

        /// <summary>
        /// lockEnqueue is held for the whole call, including the wait of up to five seconds, so
        /// concurrent callers are served one at a time. Example: while task A runs, Enqueue(B)
        /// fills the slot and returns, and Enqueue(C) before A ends throws because B still waits.
        /// </summary>
        public void Enqueue(TEnum arg, Notification completeNotification)
        {
            lock (lockEnqueue)
            {
                bool signal = false;
                lock (qLock)
                {
                    if (queuedItem == null)
                    {
                        queuedItem = new SimpleGenericEnumTTUD<TEnum>.QueueItem(arg, completeNotification);
                        signal = true;
                    }
                    else
                    {
                        if (logger != null && logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Cannot enqueue new item {0} because there is already an item queued.",
                                        arg);
                        }
                        throw new Exception(String.Format(
                                                                "Cannot enqueue new item {0} because there is already an item queued.",
                                                                arg));
                    }
                }
                if (signal)
                {
                    // When the worker is idle, the caller blocks until the worker signals pickup,
                    // for at most 5000 ms. When a task is running, only the event is set, and the
                    // worker's recheck after the task picks up the item.
                    if (!taskIsRunning)
                    {
                        dw_WaitForTaskToRun.Reset();
                        eventTrigger.Set();
                        dw_WaitForTaskToRun.Wait(5000);
                    }
                    else
                    {
                        eventTrigger.Set();
                    }
                }
            }
        }
        
        /// <summary>
        /// Replace existing item.
        /// </summary>
        public void EnqueueReplace(TEnum arg)
        {
            EnqueueReplace(arg, null);
        }

        /// <summary>
        /// Replace existing item.
        /// </summary>
        public void EnqueueReplace(TEnum arg, Notification completeNotification)
        {
            // Clears the slot and then calls Enqueue under lockEnqueue, so the new item always
            // replaces a pending one instead of throwing. The monitor can be re-entered by the
            // same thread, so the nested Enqueue does not deadlock. qLock is released first, so
            // the worker can take the new item while Enqueue waits for it to start.
            lock(lockEnqueue)
            {
                lock (qLock)
                {
                    queuedItem = null;
                }
                Enqueue(arg, completeNotification);
            }
        }

        public delegate bool EnqueueMergeEventHandler(TEnum newItem, TEnum queuedItem, out TEnum replacementItem);
        
        public void EnqueueMerge(TEnum arg)
        {
            EnqueueMerge(arg, null);
        }

        /// <summary>
        /// True only while an item waits in the slot; a task that is running does not count.
        /// </summary>
        public bool HasPendingItem
        {
            get
            {
                lock (qLock)
                {
                    if (queuedItem == null)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        public QueueItem QueuedItem
        {
            get
            {
                // Returns the live item reference, which the worker may take the moment the lock
                // is released.
                lock (qLock)
                {
                    return queuedItem;
                }
            }
        }

        /// <summary>
        /// Handler signature for ExecuteTask; it receives the enum value of the item taken from the
        /// slot.
        /// </summary>
        public delegate void ExecuteTaskGenericDelegate (TEnum arg);
    }
}
