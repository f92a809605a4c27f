// Stands in for the AV engine's policy manager (COM). It hands out copies of the policies the
// engine holds and passes the engine's questions and events on to the host that created it.
namespace EpagManagerLib
{
    public class EpagManager
    {
        /// <summary>
        /// The engine asks the host a question; the host answers through the out argument.
        /// </summary>
        public event EpagInfoEventHandler OnInfo;

        /// <summary>
        /// Every event the engine raises.
        /// </summary>
        public event EpagEventHandler OnEvent;

        public EpagManager()
        {
            EpagEngine.Instance.Connect(this);
        }

        /// <summary>
        /// Copies the policies held for the application into a subfolder of folder named after
        /// the application id.
        /// </summary>
        public void CopyPolicies(string token, string appId, string folder)
        {
            EpagEngine.Instance.CopyPolicies(appId, folder);
        }

        internal string Ask(uint nType, string question)
        {
            string answer = string.Empty;
            EpagInfoEventHandler handler = OnInfo;
            if (handler != null)
            {
                handler(nType, question, out answer);
            }
            return answer;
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
