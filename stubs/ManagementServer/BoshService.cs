// Stands in for the management server's push channel (BOSH at /bosh/bosh/): XMPP over HTTP long
// polling, enough for the agent to sign in, bind, be polled and receive pushed calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using dradaria.agent.framework.xmpp;

namespace ManagementServer
{
    /// <summary>
    /// Serves the BOSH requests of the agent's HttpBindClient. A push is a file in
    /// appliances\&lt;id&gt;\push\ holding the decoded message, e.g.
    /// &lt;message&gt;&lt;call&gt;&lt;sequencenumber&gt;1&lt;/sequencenumber&gt;&lt;messageid&gt;1&lt;/messageid&gt;&lt;/call&gt;&lt;/message&gt;;
    /// it is sent, base64-encoded, in the answer to the agent's next poll and then moved to
    /// push\sent\. Stanzas the agent sends (hello, pings, acknowledgements, presence) go to
    /// calls.log, acknowledgements also to received\.
    /// </summary>
    public class BoshService
    {
        private const string SaslNamespace = "urn:ietf:params:xml:ns:xmpp-sasl";
        private const int MaxHoldSeconds = 60;

        private readonly DataFolder data;
        private readonly MmsService mms;
        private readonly Dictionary<string, BoshSession> sessions = new Dictionary<string, BoshSession>();

        public BoshService(DataFolder data, MmsService mms)
        {
            this.data = data;
            this.mms = mms;
        }

        /// <summary>
        /// Answers one BOSH request body with the body to send back.
        /// </summary>
        public string Handle(string requestBody)
        {
            XmlDocument request = XMPPHelper.GetXMLDoc(requestBody);
            XmlElement body = request.DocumentElement;
            long rid;
            // A missing or unparsable rid becomes 0, and the rid is never checked against the
            // session's previous one. A BOSH connection manager ends a session whose rid falls
            // outside its window and resends its earlier answer for a repeated rid; this stub
            // answers every request afresh.
            long.TryParse(body.GetAttribute("rid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out rid);
            string sid = body.GetAttribute("sid");
            if (string.IsNullOrEmpty(sid))
            {
                return this.CreateSession(body, rid);
            }

            // The body's type attribute is never read. A client's terminate request is therefore
            // answered like any poll, and its session stays in the dictionary, where a BOSH
            // connection manager would end the session.
            BoshSession session;
            lock (this.sessions)
            {
                this.sessions.TryGetValue(sid, out session);
            }
            if (session == null)
            {
                this.data.Log("BOSH unknown session {0}", sid);
                return "<body type='terminate' condition='item-not-found' xmlns='" + XMPPHelper.HTTPBIND_NS + "'/>";
            }
            lock (session)
            {
                session.LatestRid = rid;
                Monitor.PulseAll(session);
            }

            StringBuilder answer = new StringBuilder();
            bool anyStanza = false;
            foreach (XmlNode node in body.ChildNodes)
            {
                XmlElement stanza = node as XmlElement;
                if (stanza != null)
                {
                    anyStanza = true;
                    answer.Append(this.Answer(session, stanza));
                }
            }
            if (!anyStanza && session.ApplianceId > 0)
            {
                this.HoldForPush(session, rid);
            }
            if (session.ApplianceId > 0)
            {
                answer.Append(this.TakePushes(session));
            }
            return "<body xmlns='" + XMPPHelper.HTTPBIND_NS + "'>" + answer + "</body>";
        }

        private string CreateSession(XmlElement body, long rid)
        {
            int wait;
            if (!int.TryParse(body.GetAttribute("wait"), out wait) || wait <= 0 || wait > MaxHoldSeconds)
            {
                wait = MaxHoldSeconds;
            }
            BoshSession session = new BoshSession(Guid.NewGuid().ToString("N"), wait);
            session.LatestRid = rid;
            lock (this.sessions)
            {
                this.sessions.Add(session.Id, session);
            }
            this.data.Log("BOSH session {0} created, wait={1}", session.Id, wait);
            return string.Format(CultureInfo.InvariantCulture,
                "<body xmlns='{0}' sid='{1}' wait='{2}' hold='1' requests='2' ver='1.6' from='localhost'><stream:features xmlns:stream='http://etherx.jabber.org/streams'><mechanisms xmlns='{3}'><mechanism>PLAIN</mechanism></mechanisms></stream:features></body>",
                XMPPHelper.HTTPBIND_NS, session.Id, wait, SaslNamespace);
        }

        /// <summary>
        /// The reply to one stanza: SASL PLAIN success or failure, the bind result, nothing for
        /// presence and messages, which are only recorded.
        /// </summary>
        private string Answer(BoshSession session, XmlElement stanza)
        {
            switch (stanza.LocalName)
            {
                case "auth":
                    string[] parts = XMPPHelper.base64Decode(stanza.InnerText).Split('\0');
                    int applianceId;
                    // A SASL PLAIN message carries an authorization id, a user and a password.
                    // Only the user is checked here, and only as an appliance id the data folder
                    // holds. The password is ignored, whereas a SASL PLAIN server verifies it
                    // before answering success.
                    if (parts.Length == 3 && int.TryParse(parts[1], out applianceId) && this.data.HasAppliance(applianceId))
                    {
                        session.ApplianceId = applianceId;
                        this.data.Log("BOSH session {0} authenticated appliance {1}", session.Id, applianceId);
                        return "<success xmlns='" + SaslNamespace + "'/>";
                    }
                    this.data.Log("BOSH session {0} authentication refused for {1}", session.Id, parts.Length > 1 ? parts[1] : string.Empty);
                    return "<failure xmlns='" + SaslNamespace + "'><not-authorized/></failure>";
                case "iq":
                    if (session.ApplianceId > 0 && stanza.GetElementsByTagName("bind").Count > 0)
                    {
                        this.data.Log("BOSH session {0} bound", session.Id);
                        return "<iq type='result' id='" + SecurityElement.Escape(stanza.GetAttribute("id")) + "' xmlns='jabber:client'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><jid>"
                            + session.ApplianceId + "@localhost/" + XMPPHelper.RESOURCE + "</jid></bind></iq>";
                    }
                    return "<iq type='error' id='" + SecurityElement.Escape(stanza.GetAttribute("id")) + "' xmlns='jabber:client'/>";
                case "message":
                    this.RecordMessage(session, stanza);
                    return string.Empty;
                default:
                    this.data.Log("BOSH appliance {0} {1}", session.ApplianceId, stanza.OuterXml);
                    return string.Empty;
            }
        }

        private void RecordMessage(BoshSession session, XmlElement stanza)
        {
            string text = stanza.InnerText;
            string decoded = null;
            try
            {
                decoded = XMPPHelper.base64Decode(text);
            }
            catch (FormatException)
            {
                // The text is a plain message (hello, deep ping), not a base64-encoded one.
            }
            if (decoded != null && decoded.Contains("<ack>"))
            {
                this.data.Log("BOSH appliance {0} acknowledged {1}", session.ApplianceId, decoded);
                string folder = Path.Combine(this.data.ApplianceFolder(session.ApplianceId), "received");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-PushAck.xml"), decoded);
            }
            else
            {
                this.data.Log("BOSH appliance {0} message: {1}", session.ApplianceId, text);
            }
        }

        /// <summary>
        /// Holds an empty poll until a push is waiting, a newer request of the session arrives, or
        /// the session's wait time has passed.
        /// </summary>
        private void HoldForPush(BoshSession session, long rid)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(session.WaitSeconds);
            lock (session)
            {
                while (DateTime.UtcNow < end && session.LatestRid == rid && !this.HasPush(session.ApplianceId))
                {
                    Monitor.Wait(session, 500);
                }
            }
        }

        private bool HasPush(int applianceId)
        {
            string folder = Path.Combine(this.data.ApplianceFolder(applianceId), "push");
            return Directory.Exists(folder) && Directory.GetFiles(folder, "*.xml").Length > 0;
        }

        /// <summary>
        /// The waiting pushes of the session's appliance as chat messages, oldest first; each file
        /// moves to push\sent\. A push of a new session id (messageid 4) makes that id valid here.
        /// </summary>
        private string TakePushes(BoshSession session)
        {
            string folder = Path.Combine(this.data.ApplianceFolder(session.ApplianceId), "push");
            if (!Directory.Exists(folder))
            {
                return string.Empty;
            }
            string[] files = Directory.GetFiles(folder, "*.xml");
            Array.Sort(files, StringComparer.Ordinal);
            StringBuilder messages = new StringBuilder();
            foreach (string file in files)
            {
                string payload = File.ReadAllText(file);
                this.RegisterPushedSessions(payload);
                messages.Append("<message xmlns='' from='" + XMPPHelper.SERVER_JID + "' to='" + session.ApplianceId + "@localhost/" + XMPPHelper.RESOURCE + "' type='chat'><body>")
                    .Append(XMPPHelper.base64Encode(payload))
                    .Append("</body></message>");
                string sent = Path.Combine(folder, "sent");
                Directory.CreateDirectory(sent);
                File.Move(file, Path.Combine(sent, Path.GetFileName(file)));
                this.data.Log("BOSH appliance {0} pushed {1}", session.ApplianceId, Path.GetFileName(file));
            }
            return messages.ToString();
        }

        private void RegisterPushedSessions(string payload)
        {
            XmlDocument message = XMPPHelper.GetXMLDoc(payload);
            foreach (XmlNode call in message.GetElementsByTagName("call"))
            {
                if (call.SelectSingleNode("messageid[.='4']") == null)
                {
                    continue;
                }
                string applianceId = ParameterValue(call, "applianceid");
                string sessionId = ParameterValue(call, "sessionid");
                int appliance, session;
                if (int.TryParse(applianceId, out appliance) && int.TryParse(sessionId, out session))
                {
                    this.mms.RegisterSession(session, appliance);
                }
            }
        }

        private static string ParameterValue(XmlNode call, string name)
        {
            XmlNode value = call.SelectSingleNode("parameters/parameter[normalize-space(name)='" + name + "']/value");
            return value == null ? null : value.InnerText.Trim();
        }
    }
}
