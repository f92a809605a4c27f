using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Initial Implementation of the TriggeredThread Using Minimal Delegates
    /// </summary>
    public class TriggeredThreadUsingDelegates
    {
        /// <summary>
        /// creates a new instance of the TriggeredThreadUsingDelegates class
        /// </summary>
        /// <param name="threadName">the New thread Name</param>
        public TriggeredThreadUsingDelegates(string threadName)
        {
            // Auto-reset, so each Set wakes the worker once; a Set with no waiting worker is held
            // until the next WaitOne.
            this.eventTrigger = new AutoResetEvent(false);
            // The worker thread is registered with CriticalThreads under the given name with a
            // 1000 * 3600 ms value (one hour); it does not run until Start calls StartWatching.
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
        /// ThreadMethod that gets called by CriticalThreads
        /// </summary>
        /// <param name="obj">CriticalThreads.PingDelegate</param>
        private void ThreadMethod(Object obj)
        {
            // CriticalThreads may pass a ping delegate as the start argument; anything else leaves
            // pd null and the loop runs without pinging.
            CriticalThreads.PingDelegate pd = null;

            if (obj is CriticalThreads.PingDelegate)
            {
                pd = (CriticalThreads.PingDelegate)obj;
                // Kept in a field so that Ping can be called from inside an ExecuteTask handler
                // during a long task.
                this.pingDelegate = (CriticalThreads.PingDelegate)obj;
            }

            QueueItem item = null;
            Object argument = null;
            bool hasItem = false;
            try
            {
                while (true)
                {
                    // Pinged once per loop pass, so a pass must finish within the watch interval,
                    // including any task run.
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
                                // The item is only peeked, not removed, so it stays at the head
                                // while it runs. EnqueueReplace relies on this to keep the running
                                // item when it clears the queue.
                                item = this.q.Peek();
                                argument = item.Arg;
                                hasItem = true;
                            }
                        }
                        if (hasItem)
                        {
                            try
                            {
                                if (this.ExecuteTask != null)
                                {
                                    // Runs outside qLock, so callers can enqueue while a task is
                                    // running. A null ExecuteTask still lets the item complete and
                                    // be removed.
                                    ExecuteTask(argument);
                                }
                            }
                            finally
                            {
                                // The notification runs in the finally block, so it fires even
                                // when ExecuteTask throws. The exception then goes to the outer
                                // catch and is logged.
                                try
                                {
                                    if (item.CompleteNotification != null)
                                    {
                                        item.CompleteNotification();
                                    }
                                }
                                finally
                                {
                                    // Removes the item that was just run. Only EnqueueReplace touches
                                    // the queue meanwhile, and it always puts the head back first, so
                                    // the dequeued item is the one that ran.
                                    lock (this.qLock)
                                    {
                                        if (this.q.Count > 0)
                                        {
                                            this.q.Dequeue();
                                        }
                                    }
                                }
                            }
                        }

                        lock (this.qLock)
                        {
                            if (this.q.Count > 0)
                            {
                                // More work is pending, so the loop skips the wait and takes the
                                // next item at once. The event may still be set from those
                                // enqueues, so a later WaitOne can return with nothing queued; the
                                // loop then finds the queue empty and waits again.
                                continue;
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so that an abort from Stop ends the loop instead of being
                        // logged and swallowed like a task failure.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other failure is only logged, and the worker keeps serving the
                        // queue.
                        if (this.logger != null && this.logger.IsErrorEnabled)
                            this.logger.ErrorFormat("ThreadMethod() caught an Exception: {0}", e);
                        lock (this.qLock)
                        {
                            if (this.q.Count > 0)
                                continue;
                        }
                    }                    
                    // Waits at most 5 minutes (1000 * 60 * 5 ms), so the loop still runs and pings
                    // the watcher while idle.
                    eventTrigger.WaitOne((1000 * 60 * 5), false);
                }
            }
            catch (ThreadAbortException tae)
            {
                // The normal path when Stop aborts the thread.
                if (this.logger != null && this.logger.IsDebugEnabled)
                    this.logger.DebugFormat("ThreadMethod() caught a ThreadAbortException: {0}", tae);
            }
            catch (Exception e)
            {
                if (this.logger != null && this.logger.IsErrorEnabled)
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
            // Aborts the worker thread. A task that is running is cut off, and its notification
            // still runs from the finally block.
            workerThread.Abort();
            if (this.logger != null && this.logger.IsDebugEnabled)
                this.logger.Debug("Stop() End");
        }

        public event ExecuteTaskDelegate ExecuteTask;

        /// <summary>
        /// Enqueue a notification to be called when this item has completed processing
        /// </summary>
        /// <param name="arg">the argument to ExecuteTask</param>
        /// <param name="completeNotification">the notification</param>
        public void Enqueue( object arg, Notification completeNotification )
        {
            // lockEnqueue is taken before qLock here and in EnqueueReplace, so the two methods run
            // one at a time and always take the locks in the same order.
            lock (this.lockEnqueue)
            {
                bool enqueued = false;
                lock (this.qLock)
                {
                    // The check uses <=, so an item is accepted while Count equals the limit. With
                    // the default of 100, the queue can hold 101 items, the running item included.
                    // A refused item is only logged, and its notification never runs.
                    if (this.q.Count <= this.maxQueueSize)
                    {
                        this.q.Enqueue(new QueueItem(arg, completeNotification));
                        enqueued = true;
                    }
                    else if (this.logger != null && this.logger.IsWarnEnabled)
                        this.logger.Warn("Cannot perform this Enqueue operation; the internal Queue has reached its limit.");
                }
                // The event is set outside qLock and only for an accepted item.
                if (enqueued)
                    this.eventTrigger.Set();
            }
        }

        /// <summary>
        /// Enqueue
        /// </summary>
        /// <param name="arg">the argument to pass to ExecuteTask</param>
        public void Enqueue( object arg )
        {
            // Same as Enqueue(arg, null): no completion notification.
            this.Enqueue( arg, null );
        }

        /// <summary>
        /// enqueue without a completion notification, clearing pending items from the queue
        /// </summary>
        /// <param name="arg">the argument to pass to ExecuteTask</param>
        public void EnqueueReplace(Object arg)
        {
            // Same as EnqueueReplace(arg, null): no completion notification.
            this.EnqueueReplace(arg, null);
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
                    // The count includes the item currently running, because it stays in the queue
                    // until it finishes.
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
                // Not validated. A limit of 0 still accepts an item while the queue is empty,
                // because of the <= check.
                this.maxQueueSize = value;
            }
        }

        /// <summary>
        /// enqueue wil clear all pending item from the queue
        /// </summary>
        /// <param name="arg"></param>
        /// <param name="completeNotification"></param>
        public void EnqueueReplace(Object arg, Notification completeNotification)
        {
            //Merge the existing queue into a single QueueItem.
            lock (this.lockEnqueue)
            {
                lock (this.qLock)
                {
                    //No need to merge if we have no items in the queue            
                    if (q.Count == 0)
                    {
                        // The lock is re-entered here. Monitor locks are re-entrant on the same
                        // thread, so Enqueue's nested locks do not block.
                        Enqueue(arg, completeNotification);
                        //No need to execute queue,as Enqueue will set an event to the thread enabling execution of the queue.
                    }
                    //If there is only one, no need to merge. We
                    //still want to preserve the completeNoficication of the arg passed in.
                    else if (q.Count == 1)
                    {
                        // With one item, that item may be the one running, so nothing is dropped
                        // and the new item goes behind it.
                        Enqueue(arg, completeNotification);
                    }
                    else
                    {
                        //Hold the item that is being processed (Head of Queue) since current thread is processing this item.
                        QueueItem headOfQueue = this.q.Peek();
                        //Flush out the queue.
                        q.Clear();
                        //Re-insert the item that is processing back-in at the head of the Queue.
                        this.q.Enqueue(headOfQueue);
                        //Now Enqueue the latest item At tail of the Queue.
                        Enqueue(arg, completeNotification);

                    }
                }
                // Set once more after qLock is released. This is harmless because an auto-reset
                // event collapses repeated Sets.
                this.eventTrigger.Set();
            }
        }

        /// <summary>
        /// pings the watching CriticalThreads instance
        /// </summary>
        public void Ping()
        {
            // Null until the worker thread has started with a ping delegate, so calling this
            // before that has no effect.
            if (this.pingDelegate != null)
                this.pingDelegate();
        }

        /// <summary>
        /// Simple struct to manage enqueued items
        /// </summary>
        private class QueueItem
        {
            /// <summary>
            /// Holds one task argument and the optional notification to run when the task finishes.
            /// </summary>
            private Object arg;
            private Notification completeNotification;

            /// <summary>
            /// Arg
            /// </summary>
            public Object Arg
            {
                get { return this.arg; }
                set { this.arg = value; }
            }

            /// <summary>
            /// CompleteNotification
            /// </summary>
            public Notification CompleteNotification
            {
                get { return this.completeNotification; }
                set { this.completeNotification = value; }
            }

            /// <summary>
            /// creates a new instance of the Arg class
            /// </summary>
            /// <param name="arg">Arg</param>
            /// <param name="completeNotification">completeNotification</param>
            public QueueItem(Object arg, Notification completeNotification)
            {
                this.arg = arg;
                this.completeNotification = completeNotification;
            }
        }
        
        private Object qLock = new Object();
        private Queue<QueueItem> q = new Queue<QueueItem>();
        private AutoResetEvent eventTrigger;
        private Object lockEnqueue = new Object();
        private int maxQueueSize = 100;

        private IThreadInfo workerThread;
        private AgentLog logger;
        private CriticalThreads.PingDelegate pingDelegate;

        /// <summary>
        /// test for the queue limit using a timer
        /// </summary>
        private class TestQueueMaxQueueSize
        {
            private static TriggeredThreadUsingDelegates ttud;

            /// <summary>
            /// Main for testing the queue limit
            /// </summary>
            /// <param name="args"></param>
            static void Main(string[] args)
            {
                // Test harness: CriticalThreads has to be started before the worker is registered
                // and watched.
                CriticalThreads.Instance.Logger = new AgentConsoleLogger(new AgentConsoleILogImplementation());
                CriticalThreads.Instance.Start();

                ttud = new TriggeredThreadUsingDelegates("Test");
                ttud.MaxQueueSize = 100;
                ttud.Logger = new AgentConsoleLogger(new AgentConsoleILogImplementation());
                ttud.ExecuteTask += new ExecuteTaskDelegate(OnExecuteTask);
                ttud.Start();

                System.Timers.Timer t = new System.Timers.Timer();
                t.AutoReset = true;
                t.Elapsed += new System.Timers.ElapsedEventHandler(t_Elapsed);
                // Enqueues every 200 ms while each task takes 5 s, so the queue fills up to its
                // limit and the warning path runs.
                t.Interval = 200;
                t.Start();

                Console.WriteLine("Done");
                Console.ReadLine();
            }

            /// <summary>
            /// test method
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            static void t_Elapsed(
                object sender,
                System.Timers.ElapsedEventArgs e)
            {
                Console.WriteLine("Enqueueing");
                ttud.Enqueue(null);
            }

            /// <summary>
            /// the test method
            /// </summary>
            /// <param name="arg"></param>
            static void OnExecuteTask(Object arg)
            {
                Console.WriteLine("OnExecuteTask");
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// test for a queue limit of one
        /// </summary>
        private class TestMaxQueueSize1
        {
            private static TriggeredThreadUsingDelegates ttud;

            /// <summary>
            /// Main for testing the limit
            /// </summary>
            /// <param name="args"></param>
            static void Main(string[] args)
            {
                AgentLog l = new AgentConsoleLogger(new AgentConsoleILogImplementation());
                l.Warn("whatever");

                CriticalThreads.Instance.Logger = l;
                CriticalThreads.Instance.Start();

                ttud = new TriggeredThreadUsingDelegates("Test");
                // With a limit of 1, the <= check lets a second item in while the first is
                // running. Which of the three calls is refused depends on timing.
                ttud.MaxQueueSize = 1;
                ttud.Logger = l;
                ttud.ExecuteTask += new ExecuteTaskDelegate(OnExecuteTask);
                ttud.Start();

                Console.WriteLine("Enqueue 1");
                t_Elapsed(null, null);
                System.Threading.Thread.Sleep(2000);
                Console.WriteLine("Enqueue 2");
                t_Elapsed(null, null);
                System.Threading.Thread.Sleep(2000);

                Console.WriteLine("Enqueue 3");
                t_Elapsed(null, null);
                Console.WriteLine("Done");
                Console.ReadLine();
            }

            /// <summary>
            /// test method
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            static void t_Elapsed(
                object sender,
                System.Timers.ElapsedEventArgs e)
            {
                Console.WriteLine("Enqueueing");
                ttud.Enqueue(null);
            }

            /// <summary>
            /// the test method
            /// </summary>
            /// <param name="arg"></param>
            static void OnExecuteTask(Object arg)
            {
                Console.WriteLine("OnExecuteTask");
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// test for time changes
        /// </summary>
        private class TestTimeChangeBug
        {
            /// <summary>
            /// Main for testing Time Changes
            /// </summary>
            /// <param name="args"></param>
            static void Main(string[] args)
            {
                // Each enqueue waits for Enter, so tasks can be triggered by hand between changes
                // to the system clock.
                CriticalThreads.Instance.Logger = logger;
                CriticalThreads.Instance.Start();


                TriggeredThreadUsingDelegates ttud = new TriggeredThreadUsingDelegates("whatever");
                // Assigns the private field directly; this works because the test class is nested.
                ttud.logger = logger;
                ttud.ExecuteTask += new ExecuteTaskDelegate(ttud_ExecuteTask);
                ttud.Start();

                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();


                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();

                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();

                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();


                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();

                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();

                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();


                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();


                ttud.Enqueue(null);
                Console.WriteLine("Done");
                Console.ReadLine();
                // Aborts the worker; the terminating message from the finally block should follow.
                ttud.Stop();
                Console.WriteLine("Goodbye");

                Console.WriteLine("Press Enter to end");
                Console.ReadLine();
                
            }

            static void tr_Elapsed()
            {
                Console.WriteLine("Timer Elapsed");
            }

            static void ttud_ExecuteTask(object arg)
            {
                logger.Debug("ttud_ExecuteTask");
            }

            static AgentLog logger = new AgentConsoleLogger(new AgentConsoleILogImplementation());
        }
    }
}
