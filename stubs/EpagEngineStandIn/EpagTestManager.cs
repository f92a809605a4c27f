// Stands in for the AV engine's test manager (COM): policies, forced events and the
// management-server address. Results come back only as OnEvent callbacks.
namespace EpagManagerLib
{
    public class EpagTestManager
    {
        /// <summary>
        /// Every event the engine raises: policy results, product status, update, quarantine,
        /// malware and scan log events.
        /// </summary>
        public event EpagEventHandler OnEvent;

        public EpagTestManager()
        {
            EpagEngine.Instance.Connect(this);
        }

        /// <summary>
        /// Queues the policy file for the application; it is applied by the next reload event.
        /// runInterval is in minutes; 0 runs the policy once.
        /// </summary>
        public void AddPolicy(string token, string appId, string bsFile, uint runInterval)
        {
            EpagEngine.Instance.AddPolicy(appId, bsFile, runInterval);
        }

        /// <summary>
        /// Makes the engine raise the event named by key now; value is the reason reported with it.
        /// </summary>
        public void ForceOnEvent(string token, string key, string value)
        {
            EpagEngine.Instance.ForceOnEvent(key, value);
        }

        public void DeleteAllPolicies(string token, string appId)
        {
            EpagEngine.Instance.DeleteAllPolicies(appId);
        }

        public void SetServerAddress(string token, string serverAddress)
        {
            EpagEngine.Instance.ServerAddress = serverAddress;
        }

        public void GetServerAddress(string token, out string serverAddress)
        {
            serverAddress = EpagEngine.Instance.ServerAddress;
        }

        /// <summary>
        /// Liveness probe: throws when the engine cannot reach its state.
        /// </summary>
        public void Test(string token)
        {
            EpagEngine.Instance.Test();
        }

        internal void Raise(uint nType, string data)
        {
            EpagEventHandler handler = OnEvent;
            if (handler != null)
            {
                handler(nType, data);
            }
        }
    }
}
