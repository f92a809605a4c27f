/*
 * Runs one background worker that takes queued WorkItem records one at a time and hands each to
 * AVDefenderEventWriter. It uses ProcessWorkItem when AvDefender.Instance.IsManaged is true and
 * ProcessWorkItemNova otherwise. Callers add items through the shared Instance with
 * SubmitWorkItemIntoProcessingQueue. The nested ProfileApplyQueue keeps them behind a monitor
 * lock, and the worker thread started in the constructor blocks there until an item or a stop
 * arrives. Shutdown sets the stopping flag and then stops the queue, so the worker finishes at
 * most the call it is in and leaves any other queued items unprocessed.
 */
using System;
using System.Collections;
using System.Threading;
using dradaria.agent.AVDefenderUtil;
using System.Collections.Generic;

namespace dradaria.agent.AVDefender.AVDefenderEventServer {
    public class AVDefenderEventsManager {
        private ProfileApplyQueue profileApplyQueue;
        /// <summary>
        /// Volatile so the worker thread sees the write made by Shutdown without taking a lock.
        /// </summary>
        private volatile bool stopping;
        private Thread thread;
        static private AVDefenderServerLogger logger;

        /// <summary>
        /// Private, so the only object is the one made by the static field initializer at the end
        /// of the class. Processing therefore starts the first time the class is used.
        /// </summary>
        private AVDefenderEventsManager() {
            // The logger is static but is set here, before the thread starts, because Work and the
            // queue log through it.
            logger = new AVDefenderServerLogger(log4net.LogManager.GetLogger(typeof(EventsServerMaint)));

            profileApplyQueue = new ProfileApplyQueue();
            thread = new Thread(Work);
            thread.Name = "BitDefenderEventsManager";
            // A background thread does not keep the process alive when all foreground threads have
            // ended.
            thread.IsBackground = true;
            thread.Start();
        }
        public static AVDefenderEventsManager Instance {
            get {
                return instance;
            }
        }

        /// <summary>
        /// The outer loop exists only to restart the inner loop after an unexpected exception. The
        /// normal exit is the break, reached when the inner loop ends because stopping became true
        /// or after an abort was handled.
        /// </summary>
        public void Work() {
            while (true) {
                try {
                    // stopping is rechecked after each item; Shutdown also wakes a thread
                    // blocked on an empty queue.
                    while (stopping == false) {
                        profileApplyQueue.DequeueAndProcessWorkItem();
                    }
                } catch (ThreadAbortException) {
                    Shutdown();
                    // Cancels the abort so execution continues past the catch to the break and the
                    // stop message is logged.
                    Thread.ResetAbort();
                } catch (Exception ex) {
                    if (logger.IsErrorEnabled) {
                        logger.ErrorFormat(" *** ERROR *** BitDefenderEventsManager thread exception. Error: {0}", ex.Message);
                    }
                    // Logs the error and re-enters the inner loop, so a failure in one pass does
                    // not end the worker.
                    continue;
                }
                break;
            }
            if (logger.IsInfoEnabled) {
                logger.Info("BitDefenderEventsManager thread stopped.");
            }
        }

        public void Shutdown() {
            if (logger.IsInfoEnabled) {
                logger.Info("BitDefenderEventsManager shutdown called.");
            }
            // The flag is set before the queue is woken, so a worker that returns from an empty
            // queue finds stopping true and leaves its loop instead of waiting again.
            stopping = true;
            profileApplyQueue.Stop();
        }

        /// <summary>
        /// A failure to enqueue is only logged, so the caller gets no signal that the item was
        /// dropped.
        /// </summary>
        public void SubmitWorkItemIntoProcessingQueue(WorkItem workItem) {
            try {
                profileApplyQueue.EnqueueWorkItem(workItem);
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR: Failed to submit profile to manager so it could be submitted to D2D client. Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// The Queue object itself is the monitor for every lock, Wait and Pulse in this class.
        /// </summary>
        private class ProfileApplyQueue {
            private Queue<WorkItem> queueOfWorkItems = new Queue<WorkItem>();
            private volatile bool stopped;

            /// <summary>
            /// stopped is only consulted while the queue is empty. Queued items therefore do not
            /// prevent a return, and a waiting worker is released by PulseAll.
            /// </summary>
            public void Stop() {
                lock (queueOfWorkItems) {
                    stopped = true;
                    Monitor.PulseAll(queueOfWorkItems);
                }
            }

            public void PrintWorkItemsInQueue() {
                foreach (WorkItem workItem in queueOfWorkItems) {
                }
            }

            /// <summary>
            /// Scans the queue in order and returns the first item whose raw event string equals
            /// the one given, or null if none does.
            /// </summary>
            public WorkItem IsWorkItemInQueue(WorkItem wItem) {
                foreach (WorkItem workItem in queueOfWorkItems) {
                    if (workItem.BitDefenderEventRawString.Equals(wItem.BitDefenderEventRawString)) {
                        return workItem;
                    }
                }
                return null;
            }

            /// <summary>
            /// Monitor.Wait releases the lock while blocked, and the while loop checks Count again
            /// after each wake, because the wake may come from Stop rather than from an enqueue.
            /// The item is processed while the lock is still held, so EnqueueWorkItem blocks until
            /// the current item is done. An exception from the writer is logged, and that item is
            /// not retried.
            /// </summary>
            public void DequeueAndProcessWorkItem() {
                WorkItem workItem;

                lock (queueOfWorkItems) {
                    try {
                        while (queueOfWorkItems.Count == 0) {
                            if (stopped) {
                                return;
                            }
                            Monitor.Wait(queueOfWorkItems);
                        }
                        workItem = queueOfWorkItems.Dequeue();

                        if (AvDefender.Instance.IsManaged) {
                            AVDefenderEventWriter.Instance.ProcessWorkItem(workItem);
                        } else {
                            AVDefenderEventWriter.Instance.ProcessWorkItemNova(workItem);
                        }
                    } catch (Exception ex) {
                        if (logger.IsErrorEnabled) {
                            logger.ErrorFormat(" *** ERROR: BitDefenderEventsManager  dequeue exception: {0}", ex); ;
                        }
                    }
                    PrintWorkItemsInQueue();
                }
            }

            /// <summary>
            /// Pulse wakes a single waiting thread; the lock is released when the lock block exits,
            /// which lets the woken worker continue past Wait.
            /// </summary>
            public void EnqueueWorkItem(WorkItem workItem) {
                lock (queueOfWorkItems) {
                    try {
                        queueOfWorkItems.Enqueue(workItem);
                    } catch (Exception ex) {
                        if (logger.IsErrorEnabled) {
                            logger.ErrorFormat(" *** ERROR: Failed to add event to queue: {0}", ex);
                        }
                    }
                    Monitor.Pulse(queueOfWorkItems);
                }
            }
        }
        /// <summary>
        /// Plain data holder for one event; items in the queue are matched to each other only by
        /// BitDefenderEventRawString.
        /// </summary>
        public class WorkItem {
            String m_bitDefenderEventRawString;
            String m_name;
            int m_type;

            public String Name {
                get {
                    return m_name;
                }
                set {
                    m_name = value;
                }
            }

            public String BitDefenderEventRawString {
                get {
                    return m_bitDefenderEventRawString;
                }
                set {
                    m_bitDefenderEventRawString = value;
                }
            }

            public int Type {
                get {
                    return m_type;
                }
                set {
                    m_type = value;
                }
            }
        }
        /// <summary>
        /// Static readonly field, so the runtime creates the single manager, and starts its thread,
        /// once when the class is first used.
        /// </summary>
        static readonly AVDefenderEventsManager instance = new AVDefenderEventsManager();
    }
}
