/*
 * Why an XMPP connection ended; without an access modifier this enum is internal to its assembly,
 * and Unknown is its default.
 */
namespace dradaria.agent.framework.xmpp
{
    enum XmppQuitType
    {
        Unknown = 0,
        XmppMessage = 1,
        ClientStop = 2
    }
}
