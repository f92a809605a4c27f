/*
 * Keeps an XMPP session open over HTTP long-polling (BOSH) for the agent and turns server pushes
 * into events. A watched worker thread (DoWork) loops while the agent status allows it. Each pass
 * runs WaitForConnect, which does session create, authorize, bind and presence, then hello. It
 * then runs PingAndProcess, which keeps posting pings until a failure, a quit or a URL change.
 * Every post goes through RoutePacket, which shares iRid, Sid and the current request field and
 * passes any incoming message to ParseMsg, which raises events by messageid and sends one
 * acknowledgement. Other threads call SendMessage, which blocks until Connect pulses waitForStart.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.xmpp {

    /// <summary>
    /// Process-wide singleton reached through Instance; the private constructor stops anything else
    /// from creating it, so all connection state lives in this one object.
    /// </summary>
    public sealed class HttpBindClient {

        /// <summary>
        /// Domain passed to the session-create and authorise packet builders.
        /// </summary>
        private const string XMPP_DOMAIN = "localhost";
        /// <summary>
        /// Hold value handed to BuildCreatePacket together with iWAIT when a new session is
        /// requested.
        /// </summary>
        private const int iHOLD = 1;
        /// <summary>
        /// A single space rather than an empty string, because RoutePacket treats null or empty
        /// input as a request for a new session; a space goes through BuildPacket with the current
        /// Sid instead.
        /// </summary>
        private const string PING_PKT = " ";
        /// <summary>
        /// Text of the message packet that PingAndProcess sends on the first round of each
        /// six-round ping cycle.
        /// </summary>
        private const string DEEP_PING_PKT = "Deep Ping";
        private const int DEEP_PING_INTERVAL = 5;
        /// <summary>
        /// Sent after a bind reply to put the client online; BindAndPresence sends it again if the
        /// reply carries a subscribe presence.
        /// </summary>
        private const string PRESENCE_PKT = "<presence><status>connected</status></presence>";
        /// <summary>
        /// Used where a timeout is acceptable: RoutePacket and SendMessage treat a timed-out
        /// request as an empty reply, not a failure.
        /// </summary>
        private const int TIMEOUT_DONT_WAIT_FOR_RESPONSE = 10000; // 10s
        /// <summary>
        /// Short timeout for the unavailable presence on a client stop, so Stop does not block; the
        /// timeout that follows is not counted as a failure.
        /// </summary>
        private const int TIMEOUT_QUIT = 50; // 50ms


        /// <summary>
        /// Overwritten from ApplianceConfig.WaittimeoutInSeconds on every Connect and passed to the
        /// session-create packet.
        /// </summary>
        private static int iWAIT = 135;
        /// <summary>
        /// Default request timeout for calls that wait for a reply: 120000 ms, two minutes, per
        /// long-poll request.
        /// </summary>
        private static int iTIMEOUT = 120000;
        /// <summary>
        /// Longer timeout, 140 s, used only for the authorise post on https connections.
        /// </summary>
        private static int iInitialTIMEOUT = 140000;


        /// <summary>
        /// Compiled once and reused for every session-id message; selects parameter elements at any
        /// depth, while the name and value expressions below are relative to each parameter.
        /// </summary>
        private static readonly XPathExpression xPathExpression_Parameter = XPathExpression.Compile("//parameters/parameter");
        private static readonly XPathExpression xPathExpression_ParameterName = XPathExpression.Compile("name");
        private static readonly XPathExpression xPathExpression_ParameterValue = XPathExpression.Compile("value");
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(HttpBindClient)));
        /// <summary>
        /// Created eagerly with the type, so Instance never returns null.
        /// </summary>
        private static readonly HttpBindClient instance = new HttpBindClient();
        public delegate void XmppUpdateHandler(string xmppMsg);
        /// <summary>
        /// Raised with the bare messageid tag text for message ids 1 and 2, not with the full
        /// message.
        /// </summary>
        public event XmppUpdateHandler XmppUpdate;
        public delegate void XmppErrorHandler();
        /// <summary>
        /// Raised by PingAndProcess when a ping comes back with failure set, just before the ping
        /// loop exits.
        /// </summary>
        public event XmppErrorHandler XmppError;
        public delegate void XmppShutdownHandler(string xmppMsg);
        /// <summary>
        /// Raised with "XMPP" from Stop, with the quit reason from QuitMessageReceived, and with an
        /// empty string when DoWork dies from an unexpected exception.
        /// </summary>
        public event XmppShutdownHandler XmppShutdown;
        public delegate void XmppSuccessHandler();
        /// <summary>
        /// Raised once per successful Connect, after the hello message has gone through.
        /// </summary>
        public event XmppSuccessHandler XmppSuccess;

        /// <summary>
        /// Rebuilt from server config on each Connect; every request in this class posts to it.
        /// </summary>
        private string XMPPUrl;
        /// <summary>
        /// Set on each Connect from the appliance id, and used as the account name in every packet
        /// built here.
        /// </summary>
        public string XMPPUserName;
        /// <summary>
        /// Held in decoded form; Connect base64-decodes the configured password before storing it.
        /// </summary>
        private string XMPPPassword;
        /// <summary>
        /// Read and written only under the waitForStart lock; set true by Connect before the hello,
        /// and the signal that SendMessage waits for.
        /// </summary>
        private bool IsStarted = false;
        /// <summary>
        /// Shared request id, passed by ref to the packet builders so each one can update it;
        /// Connect seeds it with a fresh random value per connection.
        /// </summary>
        private int iRid;
        /// <summary>
        /// Session id taken from the create reply; stays at its previous value if that reply has no
        /// sid attribute.
        /// </summary>
        private string Sid;
        private bool isAuthorized;
        private bool isBindSuccessful;
        /// <summary>
        /// Handle from CriticalThreads for the worker running DoWork; Start, Stop, DoWork's finally
        /// and QuitMessageReceived all act on it.
        /// </summary>
        private IThreadInfo workerThreadInfo;
        /// <summary>
        /// Controls PingAndProcess; Connect sets it true, and a network error, a quit or a failed
        /// authorisation clears it.
        /// </summary>
        private bool continuePing;
        /// <summary>
        /// Controls the DoWork loop; Start sets it, Stop and QuitMessageReceived clear it, and
        /// DoWork checks it to decide whether an exception means a shutdown.
        /// </summary>
        private bool xmppContinue;
        /// <summary>
        /// The latest request made by RoutePacket, kept in a field so Stop can abort a long-poll
        /// that is still waiting; SendMessage uses its own local request instead.
        /// </summary>
        private HttpWebRequest XMPPHttpWebRequest;
        /// <summary>
        /// URL captured at connect time; PingAndProcess compares it with a fresh GetURL on each
        /// round and quits when they differ.
        /// </summary>
        private string URLonStart;
        private object waitForStart = new object();
        private bool IsHttps
        {
            get
            {
                if (XMPPUrl != null && XMPPUrl.Contains("https://"))
                {
                    return true;
                }
                return false;
            }
        }



        /// <summary>
        /// Instance helper used for BuildPresencePacket and BuildAck; the other builders are called
        /// statically on XMPPHelper.
        /// </summary>
        private XMPPHelper XmppHelper = new XMPPHelper();

        private HttpBindClient() { }


        public static HttpBindClient Instance
        {
            get { return instance; }
        }

        public event NewSessionIdReceivedOverXMPPEventHandler NewSessionIdReceived;
        public delegate void XMPPCheckConfigMessageReceivedEventHandler(T_KeyValuePair[] checkConfigData);
        public event XMPPCheckConfigMessageReceivedEventHandler XMPPCheckConfigMessageReceived;
        public delegate void RefreshPatchApprovalsHandler();
        public event RefreshPatchApprovalsHandler RefreshPatchApprovals;
        public delegate void RefreshPatchThisHandler();
        public event RefreshPatchThisHandler RefreshPatchThis;

        /// <summary>
        /// Registers DoWork as a critical thread named "XMPP" and starts watching it; the
        /// connection itself is made later on that thread, not here.
        /// </summary>
        public void Start()
        {
            try
            {
                if (Logger.IsWarnEnabled) { Logger.Warn("******************** STARTING XMPP ********************"); }
                if (Logger.IsDebugEnabled) { Logger.Debug("Start() - Entered"); }

                // Set before the thread is registered so DoWork's loop condition is already true
                // when it first runs.
                xmppContinue = true;
                try
                {
                    workerThreadInfo = CriticalThreads.Instance.AddThread(new System.Threading.ThreadStart(this.DoWork), "XMPP");
                } catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) { Logger.Error("Error starting XMPP:" + e.Message); }

                    // An "already used" error means the name is already registered; the field then
                    // keeps whatever an earlier Start assigned and StartWatching is called on
                    // that.
                    if (e.Message.Contains("already used"))
                    {
                        // just ignore error ... already exist in the list 
                        if (Logger.IsErrorEnabled) { Logger.Error("Ignoring exception because thread is already registered."); }
                    } else
                    {
                        throw e;
                    }
                }
                workerThreadInfo.StartWatching();

                if (Logger.IsDebugEnabled) { Logger.Debug("Start() - Leaving"); }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) { Logger.Error("Error starting XMPP:" + e.Message); }
                throw e;
            }
        }

        /// <summary>
        /// Order matters: the flag is cleared first so DoWork's catch sees xmppContinue false and
        /// does not raise a second shutdown, and the pending request is aborted so a blocked
        /// long-poll returns.
        /// </summary>
        public void Stop()
        {
            if (Logger.IsDebugEnabled) { Logger.Debug("Stop() - Entered"); }

            xmppContinue = false;

            if (XMPPHttpWebRequest != null)
            {
                if (Logger.IsDebugEnabled) { Logger.Debug("Stop : Aborting WEBRRequest : Called by service stop "); }
                XMPPHttpWebRequest.Abort();
            }

            if (workerThreadInfo != null)
            {
                if (Logger.IsWarnEnabled) { Logger.Warn("Stop : worker thread has been aborted."); }
                workerThreadInfo.Abort();
            }

            // Runs on the calling thread after the worker is aborted, with the 50 ms quit timeout,
            // and only sends when the session was authorised.
            SetUnavailable(XmppQuitType.ClientStop);

            if (Logger.IsDebugEnabled) { Logger.Debug("HttpBindClient.Stop() : Set Unavailable completed."); }

            if (XmppShutdown != null) { XmppShutdown("XMPP"); }

            if (Logger.IsDebugEnabled) { Logger.Debug("Stop() - Leaving"); }
        }

        /// <summary>
        /// Posts one packet for another component and throws on any failure, unlike RoutePacket,
        /// which reports failure through an out flag. It first waits up to 30 seconds for Connect
        /// to finish.
        /// </summary>
        public void SendMessage(string strPost)
        {
            lock (waitForStart)
            {
                // Six waits of up to 5000 ms each give the 30 second limit; Monitor.Wait releases
                // the lock, so Connect can take it, set IsStarted and Pulse.
                int count = 6;
                while (!IsStarted)
                {
                    if (Logger.IsDebugEnabled) { Logger.Debug("Waiting for xmpp to start."); }
                    System.Threading.Monitor.Wait(this.waitForStart, 5000);

                    count = count - 1;
                    if (count == 0) { break; }
                }
                // This only logs; the send below is attempted whether or not the connection came
                // up, using the current Sid and iRid.
                if (!IsStarted)
                {
                    if (Logger.IsInfoEnabled) { Logger.Info("Xmpp not available - waited 30 sec."); }
                }
                else
                {
                    if (Logger.IsDebugEnabled) { Logger.Debug("xmpp is available."); }
                }
            }

            try
            {
                // A 10 s timeout, where a timeout leaves Response null and the method returns
                // quietly at the null check below.
                int timeout = TIMEOUT_DONT_WAIT_FOR_RESPONSE;

                string strResult = "";
                // Wraps the payload with the current Sid; iRid is passed by ref, so the counter it
                // uses is the same one RoutePacket uses.
                string strPacket = XMPPHelper.BuildPacket(strPost, Sid, ref iRid);

                if (Logger.IsDebugEnabled) { Logger.Debug("Msg to be sent              : " + strPacket); }

                HttpWebRequest WEBRequest = (HttpWebRequest)WebRequest.Create(XMPPUrl);
                WEBRequest.Timeout = timeout;
                WEBRequest.Proxy = dradaria.agent.framework.rpc.ServerProxy.GetWebProxy();
                WEBRequest.Method = "POST";
                WEBRequest.ContentType = "text/xml; charset=utf-8";

                System.Text.UTF8Encoding uTF8Encoding = new System.Text.UTF8Encoding();
                byte[] requestedBytes = uTF8Encoding.GetBytes(strPacket);

                WEBRequest.ContentLength = requestedBytes.Length;
                System.IO.Stream stream = WEBRequest.GetRequestStream();
                stream.Write(requestedBytes, 0, requestedBytes.Length);
                stream.Close();

                HttpWebResponse Response = null;

                try
                {
                    Response = (HttpWebResponse)WEBRequest.GetResponse();
                }
                catch (WebException e)
                {
                    // Timeouts are swallowed so that Response stays null; every other web error is
                    // logged and rethrown to the outer catch.
                    if (e.Status != WebExceptionStatus.Timeout)
                    {
                        if (Logger.IsErrorEnabled) { Logger.ErrorFormat("Error while getting response: {0}", e.Message.ToUpper()); }
                        if (Logger.IsDebugEnabled) { Logger.DebugFormat("WebExceptionStatus: {0}", e.Status); }
                        if (Logger.IsDebugEnabled) { Logger.DebugFormat("Stack Trace: {0}", e.StackTrace); }
                        if (Logger.IsDebugEnabled) { Logger.DebugFormat("URI: {0}", WEBRequest.RequestUri.ToString()); }
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    string exceptionMessage = e.Message.ToUpper();
                    if (Logger.IsDebugEnabled) { Logger.Debug("Got an exception of type: " + e.GetType().ToString()); }
                    if (Logger.IsErrorEnabled) { Logger.ErrorFormat("Error while getting response: {0}", exceptionMessage); }

                    throw e;
                }

                // Reached after a swallowed timeout: the send counts as done with no reply to
                // read.
                if (Response == null)
                {
                    if (Logger.IsInfoEnabled) { Logger.Info("Response was null - none was expected"); }
                    return;
                }
                // A non-OK status closes the response and throws, which the outer catch logs and
                // rethrows to the caller.
                if (Response.StatusCode != HttpStatusCode.OK)
                {
                    Logger.ErrorFormat("Error when rcving response from bosh: {0}", Response.StatusCode);
                    Response.Close();
                    throw new Exception("Request failed:HttpStatusCode=" + Response.StatusCode);
                }

                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(Response.GetResponseStream()))
                {
                    strResult = streamReader.ReadToEnd();
                    streamReader.Close();
                }
                Response.Close();

                // "Success" goes on to message handling, "Invalid Messages" is ignored, and any
                // other result becomes an exception with that text as its message.
                string grpType = XMPPHelper.ValidateXMPPResponse(strResult);

                if (grpType != "Success")
                {
                    if (grpType != "Invalid Messages")
                    {
                        if (Logger.IsErrorEnabled) { Logger.Error("Received an Invalid Message from Server:" + strResult); }
                        throw new Exception(grpType);
                    }
                }
                else if (strResult.IndexOf("<message") != -1)
                {
                    if (!SendMsgParse(strResult))
                    {
                        throw new Exception("Unable to parse xmpp message");
                    }
                }
            }
            catch (Exception e)
            {
                // Logs, then rethrows the same exception, so callers of SendMessage see every
                // failure from above.
                Console.WriteLine(e.Message);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ROUTE PACKET FAILED: {0}", e);
                    Logger.ErrorFormat("Stack Trace: {0}", e.StackTrace);
                }
                throw e;
            }
        }

        //--------------Jabber xml packets

        private void SetUnavailable(XmppQuitType QuitType)
        {
            // Tells the server this client is going offline; it does nothing unless the session
            // was authorised. Any error is logged and swallowed, so Stop and QuitMessageReceived
            // always carry on.
            string presenceMsg = "<presence to=\"dravovik@localhost\" from=\"" + XMPPUserName + "@localhost/branovik-agent\" type=\"unavailable\">" + "</presence>";

            try
            {
                if (isAuthorized)
                {
                    if (Logger.IsWarnEnabled) { Logger.Warn("Sending unavailable message"); }
                    if (QuitType == XmppQuitType.ClientStop)
                    {
                        // Will not work for server-initiated stop, since this response will be sent after the client has gone away.
                        RoutePacket(presenceMsg, TIMEOUT_QUIT);
                    }
                    else if (QuitType == XmppQuitType.XmppMessage)
                    {
                        // Should work for server-initiated stop, because this will send immediately
                        RoutePacket(presenceMsg, false);
                    }
                    else if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("SetUnavailable received unknown XmppQuitType.");
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsWarnEnabled) { Logger.WarnFormat("setUnavailable err= {0}", e.Message); }
            }
        }

        /// <summary>
        /// Opens a BOSH session by sending null, which RoutePacket turns into a create packet. It
        /// returns false only for a null result, which comes from a non-OK HTTP status; an empty
        /// result from a timeout still returns true and leaves Sid unchanged.
        /// </summary>
        private bool CreateSession()
        {
            string strResult = RoutePacket(null, true);
            if (strResult == null)
            {
                return false;
            }
            // Takes the sid attribute of the body element in single or double quotes; for a reply
            // such as <body sid='ab12' ...> the first group, and so Sid, is "ab12".
            Regex regex = new Regex(".*\\<body.*sid=['\"]([^'\"]+)['\"].*\\>.*");
            Match match = regex.Match(strResult);
            if (match.Success)
            {
                Sid = match.Groups[1].Value;
                if (Logger.IsWarnEnabled) { Logger.WarnFormat("Xmpp SID = {0}", Sid); }
            }
            return true;
        }

        /// <summary>
        /// Posts the authorise packet with the 120 s timeout. Unless the reply has &lt;failure, it
        /// pings up to five more times until a reply has &lt;success, because that result may
        /// arrive on a later long-poll.
        /// </summary>
        private void Authorize()
        {
            string authMsg = XMPPHelper.BuildAuthorisePacket(XMPPUserName, XMPPPassword, XMPP_DOMAIN);
            string strResult = RoutePacket(authMsg, true);
            bool failure = false;
            int num = 0;

            if (Logger.IsDebugEnabled) { Logger.Debug("Authenticate Result         : " + strResult); }

            if (strResult.IndexOf("<failure") == -1)
            {
                // Worst case is the initial post plus five pings, each allowed iTIMEOUT, so about
                // 6 × 120 s before giving up; ping failures are ignored here.
                for (; num < 5 && strResult.IndexOf("<success") == -1; num++)
                {
                    failure = false;
                    strResult = RoutePacket(PING_PKT, out failure);
                }
            }

            // isAuthorized only becomes true here; Connect clears it beforehand, so a missing
            // <success leaves it false and Connect stops.
            if (strResult.IndexOf("<success") != -1)
            {
                isAuthorized = true;
                if (Logger.IsWarnEnabled) { Logger.Warn("Sucessfully authenticated: http"); }
            }
        }

        /// <summary>
        /// Same sequence as Authorize, except that the authorise post uses iInitialTIMEOUT (140 s)
        /// instead of the 120 s default.
        /// </summary>
        private void AuthorizeHttps()
        {
            string authMsg = XMPPHelper.BuildAuthorisePacket(XMPPUserName, XMPPPassword, XMPP_DOMAIN);
            string strResult = RoutePacket(authMsg, iInitialTIMEOUT);
            bool failure = false;
            int num = 0;

            if (Logger.IsDebugEnabled) { Logger.Debug("Authenticate Result        : " + strResult); }

            if (strResult.IndexOf("<failure") == -1)
            {
                for (; num < 5 && strResult.IndexOf("<success") == -1; num++)
                {
                    failure = false;
                    strResult = RoutePacket(PING_PKT, out failure);
                }
            }

            if (strResult.IndexOf("<success") != -1)
            {
                isAuthorized = true;
                if (Logger.IsWarnEnabled) { Logger.Warn("Sucessfully authenticated: https"); }
            }
        }

        /// <summary>
        /// Sends the bind and presence packet, then pings up to five times until a reply has
        /// &lt;bind; a failure on the first post or on any ping throws, and Connect's catch turns
        /// that into a failed connect.
        /// </summary>
        private void BindAndPresence()
        {
            string bindMsg = XmppHelper.BuildPresencePacket(XMPPUserName);
            bool failure = false;
            string strResult = RoutePacket(bindMsg, out failure, TIMEOUT_DONT_WAIT_FOR_RESPONSE);

            if (failure)
            {
                throw new Exception("Bind failure");
            }

            if (Logger.IsDebugEnabled) { Logger.Debug("Bind Response               : " + strResult); }

            bool hadFailure = false;
            for (int num = 0; num < 5 && strResult.IndexOf("<bind") == -1; num++)
            {
                hadFailure = false;
                strResult = RoutePacket(PING_PKT, out hadFailure);
                if (hadFailure)
                {
                    throw new Exception("Ping failure inside of BindAndPresenceHttp()");
                }
            }

            // Without a <bind reply, isBindSuccessful is set false and Connect stops. With one,
            // the presence packet is sent, and sent again with a failure check if the reply asks
            // for a subscription.
            if (strResult.IndexOf("<bind") != -1)
            {
                isBindSuccessful = true;
                if (Logger.IsWarnEnabled) { Logger.Warn("Received Bind Response"); }
                //Call this to put us in the online state
                strResult = RoutePacket(PRESENCE_PKT, false);

                if (strResult.IndexOf("type=\"subscribe\"") != -1)
                {
                    bool hasFailure = false;
                    strResult = RoutePacket(PRESENCE_PKT, out hasFailure, TIMEOUT_DONT_WAIT_FOR_RESPONSE);
                    if (hasFailure)
                    {
                        throw new Exception("Presense failure");
                    }
                }
            }
            else
            {
                if (Logger.IsWarnEnabled) { Logger.Warn("No response for Bind-updating the status to UnAuthorised"); }
                isBindSuccessful = false;
            }
        }

        /// <summary>
        /// Https variant of BindAndPresence: here the first presence post is checked for failure,
        /// and a subscribe request is answered with a subscribed presence instead of a repeat of
        /// the presence packet.
        /// </summary>
        private void BindAndPresenceHttps()
        {
            string bindMsg = XmppHelper.BuildPresencePacket(XMPPUserName);
            bool failure = false;
            string strResult = RoutePacket(bindMsg, out failure, TIMEOUT_DONT_WAIT_FOR_RESPONSE);

            if (failure)
            {
                throw new Exception("Bind failure");
            }

            if (Logger.IsDebugEnabled) { Logger.Debug("Bind Response              : " + strResult); }

            bool hadFailure = false;
            for (int num = 0; num < 5 && strResult.IndexOf("<bind") == -1; num++)
            {
                hadFailure = false;
                strResult = RoutePacket(PING_PKT, out hadFailure);
                if (hadFailure)
                {
                    throw new Exception("Ping failure inside of BindAndPresenceHttps()");
                }
            }


            if (strResult.IndexOf("<bind") != -1)
            {
                isBindSuccessful = true;
                if (Logger.IsWarnEnabled) { Logger.Warn("Received Bind Response"); }
                bool hasFailure = false;
                strResult = RoutePacket(PRESENCE_PKT, out hasFailure, TIMEOUT_DONT_WAIT_FOR_RESPONSE);
                if (hasFailure)
                {
                    throw new Exception("Presense failure");
                }

                if (strResult.IndexOf("type=\"subscribe\"") != -1)
                {
                    // Built inline from the user name and the fixed server-side address; a failure
                    // of this post throws and ends the connect attempt.
                    string presenceMsg = "<presence from=\"" + XMPPUserName + "@localhost\" to=\"dravovik@localhost\" type=\"subscribed\"/>";
                    bool hadFailure2 = false;
                    strResult = RoutePacket(presenceMsg, out hadFailure2, TIMEOUT_DONT_WAIT_FOR_RESPONSE);
                    if (hadFailure2)
                    {
                        throw new Exception("Subscribe failure");
                    }
                }
            }
            else
            {
                if (Logger.IsWarnEnabled) { Logger.Warn("No response for Bind-updating the status to UnAuthorised"); }
                isBindSuccessful = false;
            }
        }

        /// <summary>
        /// Sends a message whose text is "hello-" plus the current Sid, with the 10 s timeout; a
        /// timeout does not set failure, so only errors and rejected replies return false.
        /// </summary>
        private bool Hello()
        {
            string helloMsg = XMPPHelper.BuildMessagePacket("hello-" + Sid, XMPPUserName);

            // RoutePacket always sets failure on entry, so this initial value is never the one
            // that is read.
            bool failure = true;
            RoutePacket(helloMsg, out failure, TIMEOUT_DONT_WAIT_FOR_RESPONSE);

            if (failure)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles the <message/> response. This boils down to changing the state of 
        /// the application in some way to reflect the state of the server.
        /// </summary>
        private bool ParseMsg(string result, ref string strFullDecoded)
        {
            // flag records whether any call carried a sequence number; one acknowledgement is sent
            // after every message has been processed, not one per call.
            bool flag = false;
            string pmsgbody = "";
            string ackmsg = "";

            try
            {

                XmlDocument xmlDocMain = XMPPHelper.GetXMLMainDoc(result);
                XmlNodeList xnlMessageNodes = xmlDocMain.GetElementsByTagName("message");
                foreach (XmlNode messageNode in xnlMessageNodes)
                {
                    string str1 = messageNode.InnerXml;
                    // 6 is the length of "<body>". For InnerXml "<body>QUJD</body>" the start is 6
                    // and the end is 10, so "QUJD" is decoded. Without a body, Substring throws
                    // and the catch below returns false.
                    int path1_1 = str1.IndexOf("<body>") + 6;
                    int num = str1.IndexOf("</body>", 0);
                    string str3 = str1.Substring(path1_1, num - path1_1);
                    string str9 = "";
                    string str10 = XMPPHelper.base64Decode(str3);
                    // A decoded body without a <message marker stops processing at once: the raw
                    // reply goes into strFullDecoded, and later messages in the same reply are
                    // neither handled nor acknowledged.
                    if (!str10.Contains("<message"))
                    {
                        strFullDecoded = result;
                        return false;
                    }
                    else
                    {
                        str9 = str10;
                    }
                    if (Logger.IsInfoEnabled) { Logger.Info("Decoded Message             :" + str9); }

                    XmlDocument xmlDoc = XMPPHelper.GetXMLDoc(str9);
                    XmlNodeList xnList = xmlDoc.GetElementsByTagName("call");
                    foreach (XmlNode node in xnList)
                    {
                        pmsgbody = "";
                        ackmsg = "";
                        string innerXml = node.InnerXml;
                        str9 = innerXml;
                        // Adds each call's inner XML to the caller's string, so after several
                        // calls it holds their texts joined in order.
                        strFullDecoded = strFullDecoded + str9;
                        if (Logger.IsInfoEnabled) { Logger.Info("Decoded Message - Breakup   :" + str9); }
                        // The test is > 0, so a tag only matches when something comes before it in
                        // the call's inner XML. Each id is checked on its own, so one call can
                        // trigger several handlers.
                        if (str9.IndexOf("<messageid>1</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("ApplianceConfig Message received by XMPP"); }
                            if (this.XmppUpdate != null)
                            {
                                this.XmppUpdate("<messageid>1</messageid>");
                            }
                        }
                        if (str9.IndexOf("<messageid>2</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("RemoteExecution Message received by XMPP"); }
                            if (this.XmppUpdate != null)
                            {
                                this.XmppUpdate("<messageid>2</messageid>");
                            }
                        }
                        if (str9.IndexOf("<messageid>7</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("RemoteTunnel Message received by XMPP"); }
                            // The tunnel handler gets the whole decoded message (str10), not just
                            // this call's inner XML.
                            SubmitUIMessage miSubmitMessage = new SubmitUIMessage(UIMessageExchange.processRemoteTunnelMessage);
                            miSubmitMessage(str10);
                            Logger.Warn("RemoteTunnel Message sent.");
                        }
                        // The quit is handled before the sequence number check, and the break
                        // skips that check, so the quit call itself is not acknowledged; later
                        // message nodes in the reply are still processed.
                        if (str9.IndexOf("<messageid>3</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("Quit called by Shutdown request from server"); }
                            QuitMessageReceived("Quit called by Shutdown request from server");
                            break;
                        }
                        // The parameters are read from the whole decoded message, so parameters
                        // from every call in it are scanned, and a later parameter with the same
                        // name overrides an earlier one.
                        if (str9.IndexOf("<messageid>4</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("Session ID message received from server"); }
                            System.IO.StringReader sr = new System.IO.StringReader(str10);
                            XPathDocument doc = new XPathDocument(sr);
                            XPathNavigator nav = doc.CreateNavigator();

                            XPathNodeIterator parameters = nav.Select(xPathExpression_Parameter);

                            string sApplianceId = "";
                            string sSessionId = "";
                            while (parameters.MoveNext())
                            {
                                XPathNavigator parameterNode = parameters.Current;
                                string name = "";
                                string value = "";

                                XPathNodeIterator parameterNameIterator = parameterNode.Select(xPathExpression_ParameterName);
                                if (parameterNameIterator.MoveNext())
                                {
                                    name = parameterNameIterator.Current.Value.Trim();
                                }
                                XPathNodeIterator parameterValueIterator = parameterNode.Select(xPathExpression_ParameterValue);
                                if (parameterValueIterator.MoveNext())
                                {
                                    value = parameterValueIterator.Current.Value.Trim();
                                }

                                if (name == "applianceid")
                                {
                                    sApplianceId = value;
                                }
                                else if (name == "sessionid")
                                {
                                    sSessionId = value;
                                }
                            }

                            int applianceId = -1;
                            int sessionId = -1;
                            // Both ids must be present and parse as integers. If the session id
                            // does not parse, applianceId may already be set while sessionId stays
                            // at -1, so no event is raised.
                            if (!string.IsNullOrEmpty(sApplianceId) && !string.IsNullOrEmpty(sSessionId))
                            {
                                try
                                {
                                    applianceId = int.Parse(sApplianceId);
                                    sessionId = int.Parse(sSessionId);
                                }
                                catch (Exception)
                                {
                                    if (Logger.IsErrorEnabled) { Logger.Error("Failed converting received ApplianceID and/or SessionID values to int."); }
                                }
                            }

                            // Only positive pairs are reported: applianceid "12" with sessionid
                            // "0" yields sessionId 0, and no event is raised.
                            if (applianceId > 0 && sessionId > 0)
                            {
                                if (Logger.IsWarnEnabled) { Logger.WarnFormat("New Session ID message received with ApplianceID={0} and SessionID={1}", applianceId, sessionId); }

                                if (NewSessionIdReceived != null)
                                {
                                    NewSessionIdReceived(applianceId, sessionId);
                                }
                            }
                        }
                        if (str9.IndexOf("<messageid>6</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("FileRetrieval message received from the server."); }

                            try
                            {
                                // Runs on its own thread with the whole decoded message, so file
                                // retrieval does not hold up the rest of the parsing or the
                                // acknowledgement.
                                var threadPSR = new System.Threading.Thread(FileSubmit.ProcessFileRetrieval);
                                threadPSR.Start(str10);
                            }
                            catch (Exception exc)
                            {
                                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("Error starting file submit thread: {0}", exc.ToString()); }
                            }
                        }
                        // Ordinal comparisons; the patch refresh handlers run synchronously on
                        // this thread before the next check.
                        if (str9.IndexOf("<messageid>8</messageid>", StringComparison.Ordinal) > 0 && RefreshPatchApprovals != null) RefreshPatchApprovals.Invoke();
                        if (str9.IndexOf("<messageid>9</messageid>", StringComparison.Ordinal) > 0 && RefreshPatchThis != null) RefreshPatchThis.Invoke();
                        // Finds the first opening tag, takes everything up to the closing tag,
                        // then strips the opening tag. For
                        // "<x/><sequencenumber>42</sequencenumber>" str16 is "<sequencenumber>42"
                        // and str17 is "42". A later call overwrites ackmsg, so only the last
                        // sequence number is acknowledged.
                        if (str9.IndexOf("<sequencenumber>") != -1)
                        {
                            int index = str9.IndexOf("<sequencenumber>");
                            int length = str9.IndexOf("</sequencenumber>") - index;
                            string str16 = str9.Substring(index, length);
                            string str17 = str16.Replace("<sequencenumber>", "");
                            ackmsg = XMPPHelper.AckMessage(str17, XMPPUserName);
                            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                            pmsgbody = Convert.ToBase64String(encoding.GetBytes(ackmsg));
                            flag = true;
                        }
                    }
                }
                // The acknowledgement goes through RoutePacket and waits for a reply; any messages
                // in that reply are parsed again by a nested ParseMsg.
                if (flag)
                {
                    if (Logger.IsInfoEnabled) { Logger.Info("Sending an Acknowledgement     : " + ackmsg); }
                    string strBody = XmppHelper.BuildAck(pmsgbody, XMPPUserName);
                    RoutePacket(strBody, true);
                    return true;
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) { Logger.Error(e.Message); }
                return false;
            }
            return false;
        }


        /// <summary>
        /// Maps the flag to a timeout: true waits up to iTIMEOUT (120 s), false uses the 10 s
        /// timeout; the failure flag is dropped, so callers only see the returned text.
        /// </summary>
        private string RoutePacket(string strPost, bool WaitForResponse)
        {
            bool failure; //Not used here!
            int timeout;
            if (WaitForResponse)
            {
                timeout = iTIMEOUT;
            }
            else
            {
                timeout = TIMEOUT_DONT_WAIT_FOR_RESPONSE;
            }

            return RoutePacket(strPost, out failure, timeout);
        }


        /// <summary>
        /// Static entry point: posts the message, then posts an acknowledgement built from the same
        /// message text, each waiting up to iTIMEOUT. Both results and any failure are discarded.
        /// </summary>
        public static void submitMessage(string message)
        {

            Console.WriteLine("Sending message: " + message);

            Instance.RoutePacket(message, true);

            Instance.RoutePacket(Instance.XmppHelper.BuildAck(message, Instance.XMPPUserName), true);


        }

        /// <summary>
        /// Uses an explicit timeout and discards failure; callers see only the reply text, which is
        /// empty or null when something went wrong.
        /// </summary>
        private string RoutePacket(string strPost, int TimeoutMilliseconds)
        {
            bool failure; //Not used here!
            return RoutePacket(strPost, out failure, TimeoutMilliseconds);
        }

        //We should always wait for response.. so if some one calls this method
        //Assume that we need to wait for a maximum of iTimeout
        private string RoutePacket(string strPost, out bool failure)
        {
            return RoutePacket(strPost, out failure, iTIMEOUT);
        }

        //This method is to route packet.
        //Out parameter failure : informs the caller in case of failure.
        //Parameter TimeoutMilliseconds : timeout in milliseconds of the request
        private string RoutePacket(string strPost, out bool failure, int TimeoutMilliseconds)
        {
            // Outcomes: the reply text on success; an empty string with failure false on a timeout
            // or the matched network error; an empty string with failure true on other errors;
            // null with failure true on a non-OK HTTP status.
            failure = false;
            try
            {
                string strResult = "";

                string strPacket = null;
                // A null or empty payload means "open a session": the create packet carries hold,
                // wait and domain instead of a Sid, which is how CreateSession starts each
                // connection.
                if (string.IsNullOrEmpty(strPost))
                {
                    if (Logger.IsWarnEnabled) { Logger.Warn("Sending Session Create packet."); }
                    strPacket = XMPPHelper.BuildCreatePacket(iHOLD, iWAIT, XMPP_DOMAIN, ref iRid);
                }
                else
                {
                    strPacket = XMPPHelper.BuildPacket(strPost, Sid, ref iRid);
                }

                if (Logger.IsDebugEnabled) { Logger.Debug("Msg to be sent              : " + strPacket); }
                // Replaces the shared field on every call, so Stop aborts only the most recent
                // request made through this method.
                XMPPHttpWebRequest = (HttpWebRequest)WebRequest.Create(XMPPUrl);
                XMPPHttpWebRequest.Timeout = TimeoutMilliseconds;
                XMPPHttpWebRequest.Proxy = dradaria.agent.framework.rpc.ServerProxy.GetWebProxy();
                XMPPHttpWebRequest.Method = "POST";
                XMPPHttpWebRequest.ContentType = "text/xml; charset=utf-8";

                System.Text.UTF8Encoding uTF8Encoding = new System.Text.UTF8Encoding();
                byte[] requestedBytes = uTF8Encoding.GetBytes(strPacket);

                XMPPHttpWebRequest.ContentLength = requestedBytes.Length;
                System.IO.Stream stream = XMPPHttpWebRequest.GetRequestStream();
                stream.Write(requestedBytes, 0, requestedBytes.Length);
                stream.Close();

                HttpWebResponse Response = null;

                try
                {
                    Console.WriteLine("waiting for response...");
                    Response = (HttpWebResponse)XMPPHttpWebRequest.GetResponse();
                    Console.WriteLine("got response.");
                }
                catch (WebException e)
                {
                    if (e.Status != WebExceptionStatus.Timeout)
                    {
                        string ResponseFromServerMessageForNetworkError = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond";
                        // Compared against the message of the inner exception's inner exception,
                        // ignoring case. On a match it returns an empty string without setting
                        // failure, the same as a timeout, so a ping loop keeps going.
                        if ((e.InnerException != null) && (e.InnerException.InnerException != null) && (e.InnerException.InnerException.Message.ToString().Equals(ResponseFromServerMessageForNetworkError, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            return string.Empty;
                        }
                        if (Logger.IsErrorEnabled) { Logger.ErrorFormat("Error while getting response: {0}", e.Message.ToUpper()); }
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("WebExceptionStatus: {0}", e.Status);
                            Logger.DebugFormat("Stack Trace: {0}", e.StackTrace);
                            Logger.DebugFormat("URI: {0}", XMPPHttpWebRequest.RequestUri.ToString());
                        }
                        if (Logger.IsDebugEnabled) { Logger.Debug("RoutePacket setting failure to true"); }
                        failure = true;
                    }
                    // Timeouts fall through to here with failure still false: an expired long-poll
                    // wait is treated as "nothing arrived".
                    return string.Empty;
                }
                catch (Exception e)
                {
                    string exceptionMessage = e.Message.ToUpper();
                    if (Logger.IsDebugEnabled) { Logger.Debug("Got an exception of type: " + e.GetType().ToString()); }
                    if (Logger.IsErrorEnabled) { Logger.ErrorFormat("Error while getting response: {0}", exceptionMessage); }

                    failure = true;
                    return string.Empty;
                }

                if (Response != null)
                {
                    if (Response.StatusCode != HttpStatusCode.OK)
                    {
                        Logger.ErrorFormat("Error when rcving response from bosh: {0}", Response.StatusCode);
                        Response.Close();
                        failure = true;
                        return null;
                    }
                }

                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(Response.GetResponseStream()))
                {
                    strResult = streamReader.ReadToEnd();
                    // The reply is logged only when debug logging is on; an empty httpbind body,
                    // the usual reply to a ping, goes to the debug line and anything else to the
                    // info line.
                    if (Logger.IsDebugEnabled)
                    {
                        string pingResultString = "<body xmlns=\"http://jabber.org/protocol/httpbind\"></body>";
                        if (strResult.CompareTo(pingResultString) != 0)
                        {
                            Logger.InfoFormat("Result                      : {0}", strResult);
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled) { Logger.DebugFormat("Ping Response from Server  : {0}", strResult); }
                        }
                    }
                    streamReader.Close();
                }
                Response.Close();

                // "Invalid Messages" sets failure but still returns the reply. Any other
                // non-success result throws, and the catch below turns it into an empty string
                // with failure set.
                string grpType = XMPPHelper.ValidateXMPPResponse(strResult);
                if (grpType != "Success")
                {
                    if (Logger.IsDebugEnabled) { Logger.DebugFormat("Setting failure to true in RoutePacket(...): \"{0}\"", strResult); }
                    failure = true;
                    if (grpType != "Invalid Messages")
                    {
                        if (Logger.IsErrorEnabled) { Logger.Error("Received an Invalid Message from Server:" + strResult); }
                        throw new Exception(grpType);
                    }

                }
                else if (strResult.IndexOf(">subscribe<") != -1)
                {
                    string presenceMsg = XMPPHelper.SubscribeMsg(XMPPUserName);

                    RoutePacket(presenceMsg, false);
                }
                else if (strResult.IndexOf("<message") != -1)
                {
                    string pmsgbody = "";
                    if (!ParseMsg(strResult, ref pmsgbody))
                    {
                        return strResult;
                    }
                }

                return strResult;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ROUTE PACKET FAILED: {0}", e);
                    Logger.ErrorFormat("Stack Trace: {0}", e.StackTrace);
                }
                failure = true;
                return string.Empty;
            }
        }

        /// <summary>
        /// This is the main worker thread.  It calls WaitForConnect and PingAndProcess
        /// whenever the agent stays in a connected state.
        /// </summary>
        private void DoWork()
        {
            // Each pass connects and then pings until the session ends, but only while the agent
            // status is Normal or ServerBusy; in any other status it sleeps 30 s and checks again.
            try
            {
                while (xmppContinue)
                {
                    if (StatusMachine.Instance.Status == AgentStatus.Normal || StatusMachine.Instance.Status == AgentStatus.ServerBusy)
                    {
                        //PingAndProcess handles all of our communications with the server
                        WaitForConnect();
                        PingAndProcess();
                    }
                    else
                    {
                        if (Logger.IsWarnEnabled) { Logger.Warn("StatusMachine is not in Normal/ServerBusy state. Skipp Connect&Ping. Will retry after 30 secs"); }
                        System.Threading.Thread.Sleep(30000);
                    }
                }
            }
            catch (Exception e)
            {
                // A ThreadAbortException comes from Stop aborting the worker, and a cleared
                // xmppContinue means a planned stop; only other exceptions raise XmppShutdown with
                // an empty reason.
                if ((e.GetType() != typeof(System.Threading.ThreadAbortException)) && xmppContinue)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Quitting XMPP because of: {0}", e.Message);
                        Logger.Error(e);
                    }
                    if (XmppShutdown != null) { XmppShutdown(""); }
                }
            }
            finally
            {
                // Runs on every exit, including a normal loop exit after a server quit, so the
                // critical thread entry is always aborted when DoWork ends.
                if (workerThreadInfo != null)
                {
                    if (Logger.IsWarnEnabled) { Logger.Warn("workerThreadInfo on Criticalthread is being aborted."); }
                    workerThreadInfo.Abort();
                }
                if (Logger.IsWarnEnabled) { Logger.Warn("HttpBindClient.DoWork() is being aborted."); }
            }
        }

        /// <summary>
        /// Tries Connect while the configuration allows XMPP. After a failed attempt in Normal or
        /// ServerBusy status it waits 360000 ms (six minutes) before retrying; it returns on
        /// success, on a status change, or at once if XMPP is not allowed.
        /// </summary>
        private void WaitForConnect()
        {
            while (ApplianceConfig.Instance.IsXMPPAllowed)
            {
                if (!Connect() && (StatusMachine.Instance.Status == AgentStatus.Normal || StatusMachine.Instance.Status == AgentStatus.ServerBusy))
                {
                    System.Threading.Thread.Sleep(360000);
                }
                else
                {
                    break;
                }
            }
        }

        private string GetURL()
        {
            var xmppUrl = ServerConfig.Instance.Protocol +
                "://" +
                ServerConfig.Instance.ServerIP +
                ":" +
                ServerConfig.Instance.Port +
                "/bosh/bosh/";

            return xmppUrl;
        }

        /// <summary>
        /// Runs one full login: it reloads credentials and URL, then runs session create,
        /// authorise, bind and presence, the start signal, and hello in that order. Each step stops
        /// the attempt with false, and any exception is logged and also gives false.
        /// </summary>
        private bool Connect()
        {
            bool bAgentConnect = false;

            // Seeded with DateTime.Now.Millisecond, a value from 0 to 999, so there are at most
            // 1000 different starting request ids below 1,000,000.
            iRid = new Random(DateTime.Now.Millisecond).Next(1000000);
            XMPPUserName = ApplianceConfig.Instance.ApplianceID.ToString();
            XMPPPassword = XMPPHelper.base64Decode(ApplianceConfig.Instance.Password);

            URLonStart = GetURL();
            XMPPUrl = URLonStart;
            iWAIT = ApplianceConfig.Instance.WaittimeoutInSeconds;

            if (Logger.IsWarnEnabled)
            {
                Logger.Warn("URLonStart: " + URLonStart);
                Logger.Warn("XMPPUrl: " + XMPPUrl);
                Logger.Warn("XMPPUserName: " + XMPPUserName);
                Logger.Warn("iTIMEOUT: " + iTIMEOUT);
                Logger.Warn("iWAIT: " + iWAIT);
            }

            // The callback is set on ServicePointManager, so it applies to every https request in
            // the process; it accepts a certificate only when SslPolicyErrors is None.
            if (IsHttps)
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = IgnoreCertificateErrorHandler;
                if (Logger.IsDebugEnabled) { Logger.Debug("ServerCertificateValidationCallback"); }
            }

            try
            {
                // Cleared before each attempt so an earlier successful login cannot make this
                // attempt look authorised.
                isAuthorized = false;
                if (!CreateSession())
                {
                    if (Logger.IsErrorEnabled) { Logger.Error("Xmpp CreateSession failed - quitting xmpp"); }
                    return false;
                }

                if (IsHttps)
                {
                    AuthorizeHttps();
                }
                else
                {
                    Authorize();
                }

                if (!isAuthorized)
                {
                    if (Logger.IsErrorEnabled) { Logger.Error("Xmpp Authorization failed - quitting xmpp"); }
                    return false;
                }

                if (IsHttps)
                {
                    BindAndPresenceHttps();
                }
                else
                {
                    BindAndPresence();
                }

                if (!isBindSuccessful)
                {
                    if (Logger.IsErrorEnabled) { Logger.Error("Xmpp Bind failed - quitting xmpp"); }
                    return false;
                }

                // Set before the hello so SendMessage callers can proceed. Pulse wakes only one
                // waiter; any others see IsStarted when their 5 s wait ends.
                lock (waitForStart)
                {
                    IsStarted = true;
                    System.Threading.Monitor.Pulse(waitForStart);
                }

                // A failed hello returns false, but IsStarted has already been set, so SendMessage
                // callers are no longer held back.
                if (!Hello())
                {
                    return false;
                }

                bAgentConnect = true;

                if (XmppSuccess != null) { XmppSuccess(); }
                if (Logger.IsWarnEnabled) { Logger.Warn("XMPP Channel Successfully started"); }
            }
            catch (Exception e)
            {
                bAgentConnect = false;
                if (Logger.IsErrorEnabled) { Logger.Error("Login2XMPP failed: Exception: " + e.Message); }
                if (Logger.IsDebugEnabled) { Logger.Error("Login2XMPP failed: Exception: " + e.StackTrace); }
            }

            // Set whatever the outcome; PingAndProcess then relies on isAuthorized and stops at
            // once if authorisation never succeeded.
            continuePing = true;
            return bAgentConnect;
        }

        /// <summary>
        /// Keeps the long-poll going. Counts 0 to 5 make a six-round cycle: round 0 sends the
        /// deep-ping message and rounds 1 to 5 send a space ping, after which count resets to 0.
        /// Each request may wait up to iTIMEOUT, and pushed messages are handled inside
        /// RoutePacket.
        /// </summary>
        private void PingAndProcess()
        {
            bool failure;
            int count = 0;

            //This while loop handles pinging the server until the xmpp channel
            //receives a Quit message or the while loop in DoWork() discontinues PingAndProcess.
            while (continuePing)
            {
                if (isAuthorized)
                {
                    failure = true;

                    // Clearing continuePing does not skip this round: the ping below still goes
                    // out, and the loop ends when its condition is next checked.
                    if (StatusMachine.Instance.Status == AgentStatus.NetworkError)
                    {
                        if (Logger.IsWarnEnabled) { Logger.Warn("StatusMachine is not in Normal/ServerBusy state. Skipp PingAndProcess. ContinuePing set to false"); }
                        continuePing = false;
                    }

                    // The URL test ignores case; a change of server address, port or protocol, or
                    // of the managed flag, ends the session through QuitMessageReceived instead of
                    // pinging.
                    if (ApplianceConfig.Instance.IsManaged == true && URLonStart.Equals(GetURL(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (count == 0)
                        {
                            string pingMsg = XMPPHelper.BuildMessagePacket(DEEP_PING_PKT, XMPPUserName);
                            RoutePacket(pingMsg, out failure);
                            count++;
                        }
                        else if (count < 5)
                        {
                            RoutePacket(PING_PKT, out failure);
                            count++;
                        }
                        else
                        {
                            RoutePacket(PING_PKT, out failure);
                            count = 0;
                        }
                    }
                    else
                    {
                        if (Logger.IsWarnEnabled) { Logger.WarnFormat("StatusMachine.Instance.Status = {0}, ApplianceConfig.Instance.IsManaged={1}, URL= {2}, URLonStart = {3} ", StatusMachine.Instance.Status, ApplianceConfig.Instance.IsManaged, GetURL(), URLonStart); }
                        if (Logger.IsWarnEnabled) { Logger.Warn("XMPP stopped due to change in URL(OR)IsManaged status (OR) StatusMachine current Status is NetwrorkError"); }
                        QuitMessageReceived("URLChange");
                        break;
                    }

                    // Timeouts do not set failure, so a quiet server keeps the loop going; only
                    // real errors raise XmppError and end this session, after which DoWork
                    // reconnects.
                    if (failure)
                    {
                        if (XmppError != null) { XmppError(); }
                        break;
                    }
                }
                else
                {
                    continuePing = false;
                }
            }
        }

        /// <summary>
        /// Ends a running session once: clears continuePing so the ping loop stops, raises
        /// XmppShutdown, sends unavailable with the 10 s timeout, and clears xmppContinue so
        /// DoWork's loop ends. When reached from ParseMsg it runs on the worker thread, inside the
        /// current RoutePacket call.
        /// </summary>
        private void QuitMessageReceived(string Message)
        {
            //In case the XMPP Firewall was opened, but there is no preceding credentials and then 
            //it receives a Quit from the server, this would need to be ignored.
            if (continuePing)
            {
                if (Logger.IsWarnEnabled) { Logger.Warn(Message); }
                continuePing = false;

                if (XmppShutdown != null) { XmppShutdown(Message); }

                SetUnavailable(XmppQuitType.XmppMessage);


                xmppContinue = false;
                // Stops the CriticalThreads watch on the worker, since DoWork is about to end on
                // purpose.
                workerThreadInfo.StopWatching();

            }
            else
            {
                if (Logger.IsWarnEnabled) { Logger.Warn("Quit message received before XMPP successful start: Message ignored"); }
            }
        }

        /// <summary>
        /// Registered as the server certificate validation callback for https; it returns true only
        /// when SslPolicyErrors is None.
        /// </summary>
        private bool IgnoreCertificateErrorHandler(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Handles pushed messages that arrive in a SendMessage reply, with the same messageid
        /// dispatch and single acknowledgement as ParseMsg. It keeps no decoded text, and a false
        /// result makes SendMessage throw.
        /// </summary>
        private bool SendMsgParse(string result)
        {
            bool flag = false;
            string pmsgbody = "";
            string ackmsg = "";

            try
            {

                XmlDocument xmlDocMain = XMPPHelper.GetXMLMainDoc(result);
                XmlNodeList xnlMessageNodes = xmlDocMain.GetElementsByTagName("message");
                foreach (XmlNode messageNode in xnlMessageNodes)
                {
                    string str1 = messageNode.InnerXml;
                    // As in ParseMsg, 6 skips "<body>"; a message node without a body makes
                    // Substring throw, which the catch turns into false.
                    int path1_1 = str1.IndexOf("<body>") + 6;
                    int num = str1.IndexOf("</body>", 0);
                    string str3 = str1.Substring(path1_1, num - path1_1);
                    string str9 = "";
                    string str10 = XMPPHelper.base64Decode(str3);

                    // A body that does not decode to a <message returns false at once, which makes
                    // SendMessage report the send as failed.
                    if (!str10.Contains("<message"))
                    {
                        return false;
                    }
                    else
                    {
                        str9 = str10;
                    }

                    if (Logger.IsInfoEnabled) { Logger.Info("Decoded Message             :" + str9); }

                    XmlDocument xmlDoc = XMPPHelper.GetXMLDoc(str9);
                    XmlNodeList xnList = xmlDoc.GetElementsByTagName("call");
                    foreach (XmlNode node in xnList)
                    {
                        string innerXml = node.InnerXml;
                        str9 = innerXml;
                        if (Logger.IsInfoEnabled) { Logger.Info("Decoded Message - Breakup   :" + str9); }
                        if (str9.IndexOf("<messageid>1</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("ApplianceConfig Message received by XMPP"); }
                            if (XmppUpdate != null) { XmppUpdate("<messageid>1</messageid>"); }
                        }
                        if (str9.IndexOf("<messageid>2</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("RemoteExecution Message received by XMPP"); }
                            if (XmppUpdate != null) { XmppUpdate("<messageid>2</messageid>"); }
                        }
                        if (str9.IndexOf("<messageid>7</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("RemoteTunnel Message received by XMPP"); }
                            SubmitUIMessage miSubmitMessage = new SubmitUIMessage(UIMessageExchange.processRemoteTunnelMessage);
                            miSubmitMessage(str10);
                            Logger.Warn("RemoteTunnel Message sent.");
                        }
                        if (str9.IndexOf("<messageid>3</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("Quit called by Shutdown request from server"); }
                            // The break skips this call's sequence number check, so the quit
                            // itself is not acknowledged here; later message nodes are still
                            // processed.
                            QuitMessageReceived("Quit called by Shutdown request from server");
                            break;
                        }
                        if (str9.IndexOf("<messageid>4</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("Session ID message received from server"); }
                            System.IO.StringReader sr = new System.IO.StringReader(str10);
                            XPathDocument doc = new XPathDocument(sr);
                            XPathNavigator nav = doc.CreateNavigator();

                            XPathNodeIterator parameters = nav.Select(xPathExpression_Parameter);

                            string sApplianceId = "";
                            string sSessionId = "";
                            while (parameters.MoveNext())
                            {
                                XPathNavigator parameterNode = parameters.Current;
                                string name = "";
                                string value = "";

                                XPathNodeIterator parameterNameIterator = parameterNode.Select(xPathExpression_ParameterName);
                                if (parameterNameIterator.MoveNext())
                                {
                                    name = parameterNameIterator.Current.Value.Trim();
                                }
                                XPathNodeIterator parameterValueIterator = parameterNode.Select(xPathExpression_ParameterValue);
                                if (parameterValueIterator.MoveNext())
                                {
                                    value = parameterValueIterator.Current.Value.Trim();
                                }

                                if (name == "applianceid")
                                {
                                    sApplianceId = value;
                                }
                                else if (name == "sessionid")
                                {
                                    sSessionId = value;
                                }
                            }

                            int applianceId = -1;
                            int sessionId = -1;
                            // Both ids must parse as positive integers before NewSessionIdReceived
                            // is raised; a missing, zero or unparseable value gives no event.
                            if (!string.IsNullOrEmpty(sApplianceId) && !string.IsNullOrEmpty(sSessionId))
                            {
                                try
                                {
                                    applianceId = int.Parse(sApplianceId);
                                    sessionId = int.Parse(sSessionId);
                                }
                                catch (Exception)
                                {
                                    if (Logger.IsErrorEnabled) { Logger.Error("Failed converting received ApplianceID and/or SessionID values to int."); }
                                }
                            }

                            if (applianceId > 0 && sessionId > 0)
                            {
                                if (Logger.IsWarnEnabled) { Logger.WarnFormat("New Session ID message received with ApplianceID={0} and SessionID={1}", applianceId, sessionId); }

                                if (NewSessionIdReceived != null)
                                {
                                    NewSessionIdReceived(applianceId, sessionId);
                                }
                            }
                        }
                        if (str9.IndexOf("<messageid>6</messageid>") > 0)
                        {
                            if (Logger.IsWarnEnabled) { Logger.Warn("FileRetrieval message received from the server."); }

                            try
                            {
                                var threadPSR = new System.Threading.Thread(FileSubmit.ProcessFileRetrieval);
                                threadPSR.Start(str10);
                            }
                            catch (Exception exc)
                            {
                                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("Error starting file submit thread: {0}", exc.ToString()); }
                            }
                        }
                        if (str9.IndexOf("<messageid>8</messageid>", StringComparison.Ordinal) > 0 && RefreshPatchApprovals != null) RefreshPatchApprovals.Invoke();
                        if (str9.IndexOf("<messageid>9</messageid>", StringComparison.Ordinal) > 0 && RefreshPatchThis != null) RefreshPatchThis.Invoke();
                        // Same extraction as in ParseMsg; only the last call's sequence number
                        // reaches the single acknowledgement sent below.
                        if (str9.IndexOf("<sequencenumber>") != -1)
                        {
                            int index = str9.IndexOf("<sequencenumber>");
                            int length = str9.IndexOf("</sequencenumber>") - index;
                            string str16 = str9.Substring(index, length);
                            string str17 = str16.Replace("<sequencenumber>", "");
                            ackmsg = XMPPHelper.AckMessage(str17, XMPPUserName);
                            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                            pmsgbody = Convert.ToBase64String(encoding.GetBytes(ackmsg));
                            flag = true;
                        }
                    }
                }
                // The acknowledgement goes through RoutePacket with the 120 s wait, on the
                // SendMessage caller's thread, and may itself trigger ParseMsg on its reply.
                if (flag)
                {
                    if (Logger.IsInfoEnabled) { Logger.Info("Sending an Acknowledgement     : " + ackmsg); }
                    string strBody = XmppHelper.BuildAck(pmsgbody, XMPPUserName);
                    RoutePacket(strBody, true);
                    return true;
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) { Logger.Error(e.Message); }
                return false;
            }
            return false;
        }
    }
}
