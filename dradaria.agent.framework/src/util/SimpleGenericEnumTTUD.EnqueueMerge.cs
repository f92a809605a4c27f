using System;

namespace dradaria.agent.framework.util
{
    public partial class SimpleGenericEnumTTUD<TEnum>
    {
        /// <summary>
        /// Enqueues like Enqueue when nothing is pending. When an item is pending, the
        /// EnqueueMergeHandler may merge the new item into it: the pending item is then replaced by
        /// the merged one and keeps its notification, followed by completeNotification. Without a
        /// handler, or when the handler declines, the call fails as Enqueue does.
        /// </summary>
        public void EnqueueMerge(TEnum arg, Notification completeNotification)
        {
            lock (lockEnqueue)
            {
                lock (qLock)
                {
                    EnqueueMergeEventHandler merge = EnqueueMergeHandler;
                    TEnum merged;
                    if (queuedItem != null && merge != null && merge(arg, queuedItem.Arg, out merged))
                    {
                        if (logger != null && logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Merged new item {0} with queued item {1} into {2}.", arg, queuedItem.Arg, merged);
                        }
                        queuedItem.Arg = merged;
                        queuedItem.CompleteNotification =
                            (Notification)Delegate.Combine(queuedItem.CompleteNotification, completeNotification);
                        eventTrigger.Set();
                        return;
                    }
                }
                // Outside qLock, so the worker can take the item while Enqueue waits for it.
                Enqueue(arg, completeNotification);
            }
        }
    }
}
