/*
 * Callbacks an XMPP client invokes for received updates, errors, shutdown and success.
 */
namespace dradaria.agent.framework.xmpp
{
	public interface IXmppListener
	{		
		void onXmppUpdate(string strXMPPMsg);
		
		void onXmppError();

		void onXmppShutdown(string strXMPP);

		void onXmppSuccess();
	}
}
