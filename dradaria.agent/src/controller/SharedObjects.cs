namespace dradaria.agent.controller
{
    /// <summary>
    /// The running task handlers and thread pools, set by AgentController when the IPC service
    /// is published, for the RemotingObject instances to read.
    /// </summary>
    public class SharedObjects
    {
        public static readonly SharedObjects instance = new SharedObjects();

        public TaskHandler taskHandler;
        public RemoteTaskHandler remoteTaskHandler;
        public NThreadPool taskThreadPool;
        public NThreadPool remoteTaskThreadPool;

        private SharedObjects()
        {
        }
    }
}
