using EpagManagerLib;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    public partial class AVDefenderInterface
    {
        private partial class BitDefenderCOMInterface
        {
            /// <summary>
            /// Subscribes the handlers to the engine's callbacks; the listeners count as
            /// initialized only once every subscription is in place.
            /// </summary>
            private void AddEventListener()
            {
                EpegEventListenersInitialized = false;
                m_epagManager.OnInfo += new EpagInfoEventHandler(processInfoFromEpagManager);
                m_epagManager.OnEvent += new EpagEventHandler(processEventFromEpagManager);
                m_epagTestManager.OnEvent += new EpagEventHandler(processBitDefenderEventFromEpagTestManager);
                EpegEventListenersInitialized = true;
            }
        }
    }
}
