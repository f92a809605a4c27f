// Stands in for the management engine's local agent watchdog: the SOAP service at
// http://127.0.0.1:16992/AgentWatchdogLocalService where the agent registers and then sends its
// heartbeats, behind HTTP digest authentication with the engine account.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AmtWatchdogStandIn
{
    /// <summary>
    /// Answers AgentWatchdogRegister with a new session sequence number and the heartbeat time,
    /// and AgentWatchdogHeartbeat with success while the agent is registered and its sequence
    /// numbers rise; prints each call.
    /// </summary>
    public class AgentWatchdogService
    {
        public const string ServiceNamespace = "http://www.vendor.example/platform/client/AgentWatchdogLocal/2004/01";
        private const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Realm = "AmtWatchdogStandIn";
        private const uint StatusSuccess = 0;
        private const uint StatusInvalidParameter = 38;
        private const uint StatusNotFound = 0x814;

        private readonly HttpListener listener = new HttpListener();
        private readonly string user;
        private readonly string password;
        private readonly ushort heartbeat;
        private readonly string nonce = Guid.NewGuid().ToString("N");
        private readonly Random random = new Random();
        private readonly Dictionary<Guid, uint> nextSequence = new Dictionary<Guid, uint>();
        private readonly Dictionary<Guid, DateTime> lastCall = new Dictionary<Guid, DateTime>();

        /// <summary>
        /// The service for the engine account; heartbeat is the time in seconds the engine gives
        /// the agent between heartbeats.
        /// </summary>
        public AgentWatchdogService(string user, string password, ushort heartbeat)
        {
            this.user = user;
            this.password = password;
            this.heartbeat = heartbeat;
            this.listener.Prefixes.Add("http://127.0.0.1:16992/");
        }

        /// <summary>
        /// Starts listening and serves the calls one at a time on a background thread.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            Print("Listening on http://127.0.0.1:16992/AgentWatchdogLocalService for {0}, heartbeat {1} s", this.user, this.heartbeat);
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        this.Serve(this.listener.GetContext());
                    }
                    catch (HttpListenerException e)
                    {
                        Print("The answer could not be sent: {0}", e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            string answer;
            int status = 200;
            if (!this.Authenticated(context.Request))
            {
                context.Response.AddHeader("WWW-Authenticate", string.Format("Digest realm=\"{0}\", nonce=\"{1}\", qop=\"auth\"", Realm, this.nonce));
                Send(context, 401, string.Empty);
                return;
            }
            try
            {
                XmlDocument request = new XmlDocument();
                request.XmlResolver = null;
                request.Load(context.Request.InputStream);
                XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
                names.AddNamespace("soap", EnvelopeNamespace);
                names.AddNamespace("wd", ServiceNamespace);
                XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/wd:*", names);
                XmlElement agentId = call == null ? null : call["AgentID", ServiceNamespace];
                if (agentId == null || context.Request.Url.AbsolutePath != "/AgentWatchdogLocalService")
                {
                    throw new FormatException("No watchdog call in the request to " + context.Request.Url.AbsolutePath);
                }
                Guid agent = new Guid(Convert.FromBase64String(agentId.InnerText));
                if (call.LocalName == "AgentWatchdogRegister")
                {
                    answer = this.Register(agent);
                }
                else if (call.LocalName == "AgentWatchdogHeartbeat")
                {
                    answer = this.Heartbeat(agent, uint.Parse(call.SelectSingleNode("wd:SessionSequenceNumber", names)?.InnerText));
                }
                else
                {
                    throw new FormatException("Unknown call " + call.LocalName);
                }
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Print("Refused: {0}", e.Message);
                answer = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                status = 500;
            }
            Send(context, status, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + EnvelopeNamespace + "\"><soap:Body>" + answer + "</soap:Body></soap:Envelope>");
        }

        private string Register(Guid agent)
        {
            // Any agent ID is registered here on its first call. The engine registers only an
            // agent that a remote administrator has created for it beforehand.
            uint sequence = (uint)this.random.Next();
            this.nextSequence[agent] = sequence;
            this.lastCall[agent] = DateTime.Now;
            Print("AgentWatchdogRegister agent {0} as {1}: session sequence number {2}, heartbeat {3} s", agent, this.user, sequence, this.heartbeat);
            return Response("AgentWatchdogRegister", StatusSuccess,
                "<SessionSequenceNumber>" + sequence + "</SessionSequenceNumber><AgentHeartbeatTime>" + this.heartbeat + "</AgentHeartbeatTime>");
        }

        /// <summary>
        /// A heartbeat is taken when its sequence number is at least the one the engine expects
        /// next; the engine then expects a higher one.
        /// </summary>
        private string Heartbeat(Guid agent, uint sequence)
        {
            uint expected;
            uint status = StatusSuccess;
            if (!this.nextSequence.TryGetValue(agent, out expected))
            {
                status = StatusNotFound;
                Print("AgentWatchdogHeartbeat agent {0}: sequence number {1}, refused: the agent is not registered", agent, sequence);
            }
            else if (sequence < expected)
            {
                status = StatusInvalidParameter;
                Print("AgentWatchdogHeartbeat agent {0}: sequence number {1}, refused: expected {2} or above", agent, sequence, expected);
            }
            else
            {
                // The stub only prints the gap since the last call. Nothing here ever marks an
                // agent whose heartbeats stop as expired, whereas the engine watches for missed
                // heartbeats and changes the agent's state.
                Print("AgentWatchdogHeartbeat agent {0}: sequence number {1}, {2:0.0} s after the last call", agent, sequence, (DateTime.Now - this.lastCall[agent]).TotalSeconds);
                this.nextSequence[agent] = sequence + 1;
                this.lastCall[agent] = DateTime.Now;
            }
            return Response("AgentWatchdogHeartbeat", status, string.Empty);
        }

        /// <summary>
        /// True when the request carries a digest of the engine account for this service's nonce;
        /// prints the refusal of other credentials.
        /// </summary>
        private bool Authenticated(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match field in Regex.Matches(header.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^\\s,]+))"))
            {
                fields[field.Groups[1].Value] = field.Groups[2].Success ? field.Groups[2].Value : field.Groups[3].Value;
            }
            string name, uri, response, qop, nonceCount, clientNonce;
            fields.TryGetValue("username", out name);
            fields.TryGetValue("uri", out uri);
            fields.TryGetValue("response", out response);
            fields.TryGetValue("nc", out nonceCount);
            fields.TryGetValue("cnonce", out clientNonce);
            string expected = Md5(this.user + ":" + Realm + ":" + this.password) + ":" + this.nonce + ":"
                + (fields.TryGetValue("qop", out qop) ? nonceCount + ":" + clientNonce + ":" + qop + ":" : string.Empty) + Md5(request.HttpMethod + ":" + uri);
            if (name == this.user && uri == request.RawUrl && fields.ContainsKey("nonce") && fields["nonce"] == this.nonce && response == Md5(expected))
            {
                return true;
            }
            Print("Refused {0} {1}: wrong user or password for user {2}", request.HttpMethod, request.RawUrl, name);
            return false;
        }

        private static string Response(string operation, uint status, string results)
        {
            return "<" + operation + "Response xmlns=\"" + ServiceNamespace + "\"><Status>" + status + "</Status>" + results + "</" + operation + "Response>";
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static void Send(HttpListenerContext context, int status, string content)
        {
            byte[] body = Encoding.UTF8.GetBytes(content);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }

        private static void Print(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + string.Format(format, args));
        }
    }
}
