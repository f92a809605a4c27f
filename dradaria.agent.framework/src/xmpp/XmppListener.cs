/*
 * Base class whose XMPP callbacks all do nothing by default, so subclasses override only the
 * events they handle.
 */
namespace dradaria.agent.framework.xmpp
{
    public abstract class XmppListener
    {
        public virtual void onXmppUpdate(string xmppMsg)
        {
        }

        public virtual void onXmppError()
        {
        }

        public virtual void onXmppShutdown(string xmppMsg)
        {
        }

        public virtual void onXmppSuccess()
        {
        }
    }
}
