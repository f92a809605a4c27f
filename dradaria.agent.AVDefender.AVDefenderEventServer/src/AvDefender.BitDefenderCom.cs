using EpagManagerLib;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
	public partial class AvDefender
	{
        private partial class BitDefenderCom
        {
            /// <summary>
            /// Subscribes the handlers to the engine's callbacks; the listeners count as
            /// initialized only once every subscription is in place.
            /// </summary>
            private void AddEventListener()
            {
                _epegEventListenersInitialized = false;
                _epag.OnInfo += new EpagInfoEventHandler(processInfoFromEpagManager);
                _epag.OnEvent += new EpagEventHandler(processEventFromEpagManager);
                _epagTest.OnEvent += new EpagEventHandler(ProcessBitDefenderEventFromEpagTestManager);
                _epegEventListenersInitialized = true;
            }
        }
    }
}
