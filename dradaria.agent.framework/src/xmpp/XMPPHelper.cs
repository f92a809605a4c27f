using System;
using System.Security;
using System.Text;
using System.Xml;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// Builds the XMPP-over-BOSH packets of the push channel and reads the server's answers. Every
    /// request is a BOSH &lt;body/&gt; carrying the next request id; messages between the agent
    /// (user "applianceid@localhost/branovik-agent") and the server ("dravovik@localhost") carry
    /// their payload base64-encoded in &lt;body/&gt;.
    /// </summary>
    public class XMPPHelper
    {
        public const string HTTPBIND_NS = "http://jabber.org/protocol/httpbind";
        public const string SERVER_JID = "dravovik@localhost";
        public const string RESOURCE = "branovik-agent";

        /// <summary>
        /// Session creation request (XEP-0124/0206). Uses the current request id, then moves it on.
        /// </summary>
        public static string BuildCreatePacket(int hold, int wait, string domain, ref int rid)
        {
            string packet = string.Format(
                "<body content='text/xml; charset=utf-8' hold='{0}' rid='{1}' to='{2}' wait='{3}' ver='1.6' xml:lang='en' xmpp:version='1.0' xmlns='{4}' xmlns:xmpp='urn:xmpp:xbosh'/>",
                hold, rid, domain, wait, HTTPBIND_NS);
            rid++;
            return packet;
        }

        /// <summary>
        /// Wraps stanzas (or a blank for a plain poll) in a body of the session. Uses the current
        /// request id, then moves it on.
        /// </summary>
        public static string BuildPacket(string post, string sid, ref int rid)
        {
            string packet = string.Format("<body rid='{0}' sid='{1}' xmlns='{2}'>{3}</body>", rid, sid, HTTPBIND_NS, post);
            rid++;
            return packet;
        }

        /// <summary>
        /// SASL PLAIN authentication of user@domain with the password.
        /// </summary>
        public static string BuildAuthorisePacket(string userName, string password, string domain)
        {
            string credentials = userName + "@" + domain + "\0" + userName + "\0" + password;
            return "<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + base64Encode(credentials) + "</auth>";
        }

        /// <summary>
        /// Resource bind request; the server's answer carries &lt;bind/&gt; and puts the agent
        /// online for presence.
        /// </summary>
        public string BuildPresencePacket(string userName)
        {
            return "<iq type='set' id='bind_" + SecurityElement.Escape(userName) + "'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><resource>" + RESOURCE + "</resource></bind></iq>";
        }

        /// <summary>
        /// A chat message from the agent to the server with the text as its body.
        /// </summary>
        public static string BuildMessagePacket(string message, string userName)
        {
            return "<message from='" + SecurityElement.Escape(userName) + "@localhost/" + RESOURCE + "' to='" + SERVER_JID + "' type='chat'><body>" + SecurityElement.Escape(message) + "</body></message>";
        }

        /// <summary>
        /// The acknowledgement of a pushed call, before base64 encoding: the call's sequence
        /// number and the appliance that received it.
        /// </summary>
        public static string AckMessage(string sequenceNumber, string userName)
        {
            return "<message><ack><sequencenumber>" + SecurityElement.Escape(sequenceNumber.Trim()) + "</sequencenumber><applianceid>" + SecurityElement.Escape(userName) + "</applianceid></ack></message>";
        }

        /// <summary>
        /// A message to the server whose body is the already base64-encoded acknowledgement.
        /// </summary>
        public string BuildAck(string encodedBody, string userName)
        {
            return "<message from='" + SecurityElement.Escape(userName) + "@localhost/" + RESOURCE + "' to='" + SERVER_JID + "' type='chat'><body>" + SecurityElement.Escape(encodedBody) + "</body></message>";
        }

        /// <summary>
        /// Accepts the server's presence subscription.
        /// </summary>
        public static string SubscribeMsg(string userName)
        {
            return "<presence from=\"" + SecurityElement.Escape(userName) + "@localhost\" to=\"" + SERVER_JID + "\" type=\"subscribed\"/>";
        }

        /// <summary>
        /// "Success" for a usable BOSH body; "Invalid Messages" for an empty or unreadable answer;
        /// otherwise the reason the server ended or refused the session.
        /// </summary>
        public static string ValidateXMPPResponse(string response)
        {
            if (string.IsNullOrEmpty(response) || response.Trim().Length == 0)
            {
                return "Invalid Messages";
            }
            XmlDocument document;
            try
            {
                document = GetXMLMainDoc(response);
            }
            catch (XmlException)
            {
                return "Invalid Messages";
            }
            XmlElement body = document.DocumentElement;
            if (body == null || body.LocalName != "body")
            {
                return "Invalid Messages";
            }
            string type = body.GetAttribute("type");
            string condition = body.GetAttribute("condition");
            if (type == "terminate")
            {
                return "Session terminated: " + (string.IsNullOrEmpty(condition) ? "no condition" : condition);
            }
            if (type == "error")
            {
                return "Session error: " + (string.IsNullOrEmpty(condition) ? "no condition" : condition);
            }
            return "Success";
        }

        /// <summary>
        /// The server's BOSH answer as a document.
        /// </summary>
        public static XmlDocument GetXMLMainDoc(string response)
        {
            return GetXMLDoc(response);
        }

        /// <summary>
        /// Parses XML text without resolving external entities.
        /// </summary>
        public static XmlDocument GetXMLDoc(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(xml);
            return document;
        }

        public static string base64Encode(string data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data ?? string.Empty));
        }

        public static string base64Decode(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String((data ?? string.Empty).Trim()));
        }
    }
}
