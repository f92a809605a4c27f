namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A triggered worker thread fed with items of type T.
    /// </summary>
    public interface ITTUD<T>
    {
        AgentLog Logger { set; }
        void Start();
        void Stop();
        void Enqueue(T arg);
        void Enqueue(T arg, Notification completeNotification);
        void EnqueueReplace(T arg);
        void EnqueueReplace(T arg, Notification completeNotification);
        void EnqueueMerge(T arg);
        void EnqueueMerge(T arg, Notification completeNotification);
        bool HasPendingItem { get; }
    }
}
