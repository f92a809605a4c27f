/*
 * Pairs two inputs that arrive independently for one remote control task and starts that task's
 * tunnels once both are present. The two inputs are a TunnelProperties object passed to
 * tunnelPropertiesSubmit and an XML message from the Web UI passed to processRemoteTunnelMessage.
 * Each entry point hands its input to a new thread, which stores it in a static Hashtable keyed by
 * the task ID and then calls checkIfWeCanStartTunnel. That method holds both table locks, picks a
 * task ID found in both tables, attaches the properties to the TunnelUtil, removes both entries
 * and starts a thread that runs TunnelSetup.processMessage and then adds the TunnelUtil to
 * activeTunnelsQueue. GetActiveTunnels and shutDownAllUDPAndHTTPTunnels look up or stop entries of
 * that queue by task ID.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.rpc;
using dradaria.agent.module.tunnel_common.util;
using System.Collections;
using dradaria.agent.module.tunnel_common.io;
using dradaria.agent.module.tunnel_target.setup;
using System.Threading;
using System.Xml;

using System.Xml.XPath;
using dradaria.agent.framework.xmpp;
using System.IO;
using System.Security;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// A common class which provides xmpp messages processing logic.
    /// In this class responsibility are split into following categories:
    /// 1. SUBMIT: we handle remote tunnel parameters.
    /// 2. Receiving the message from Web UI and sending the tunnel settings back to Web UI.
    /// 3. Starting the tunnels once both parts for a remote control task have arrived.
    /// 4. Stopping UDP and HTTP tunnels of a remote control task.
    /// </summary>
    public class UIMessageExchange
    {
        // both the remote tunnel parameters and the message from Web UI may come first,
        // so each part is stored by its remote control task ID until the other part arrives.

        private static volatile Queue messageIDsQueue = new Queue();
        /// <summary>
        /// Task ID string mapped to a TunnelUtil built from a UI message that has not yet been
        /// paired with its properties; checkIfWeCanStartTunnel removes the entry once the pair is
        /// found.
        /// </summary>
        private static volatile Hashtable tunnelUtilsHashTable = new Hashtable();
        /// <summary>
        /// Keyed by TunnelProperties.RemoteControlTaskId; a second submit for an ID that is still
        /// waiting here makes Hashtable.Add throw, and that submission is only logged.
        /// </summary>
        private static volatile Hashtable tunnelPropertiesHashTabel = new Hashtable();
        /// <summary>
        /// TunnelUtils whose TunnelSetup.processMessage returned without throwing; searched in
        /// enqueue order by GetActiveTunnels and the shutdown thread.
        /// </summary>
        private static volatile Queue activeTunnelsQueue = new Queue();

        private static TunnelLogger Logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(UIMessageExchange)));
        /// <summary>
        /// Set to true as soon as the UI-message thread has been started, before that thread parses
        /// anything, so it means a message was handed off, not that a tunnel is running.
        /// </summary>
        public static bool startedTunnel = false;

        static UIMessageExchange()
        {
            // Runs once before any member of the class is used, so the configured log level is in
            // place before the first log call below.
            TunnelLoggerParameters.Instance.LogLevel = ApplianceConfig.Instance.LogLevel;
        }

        /// <summary>
        /// SUBMIT PART: is responsible for processing of the above described logic.
        /// </summary>
        /// <param name="IN_tunnelProperties">The local parameters.</param>
        public static void tunnelPropertiesSubmit(TunnelProperties IN_tunnelProperties)
        {

            // Only the creation and start of the thread are covered by this catch; failures while
            // processing the properties are logged inside processTunnelPropertiesSubmit, and the
            // caller gets no result either way.
            try {

                Thread threadToProcessLocalParameters = new Thread(processTunnelPropertiesSubmit);
                threadToProcessLocalParameters.Name = "ThreadToProcessLocalParameters";
                threadToProcessLocalParameters.Start(IN_tunnelProperties);

            } catch (Exception e) {

                Logger.Error(" *** ERROR: Failed to start 'threadToProcessLocalParameters' trhead. " + e.Message);
            }

            
        }

        /// <summary>
        /// Matches the stored string task ID against the integer written in decimal, so 42 matches
        /// "42" but not "042"; returns the first match in enqueue order, or null when none matches
        /// or the search throws.
        /// </summary>
        public static TunnelUtil GetActiveTunnels(int remoteControlTaskId) { 
        
            lock (activeTunnelsQueue) {

                try {
                    foreach (TunnelUtil tunnel in activeTunnelsQueue)
                    {
                        if (tunnel.TunnelProperties.RemoteControlTaskId.CompareTo(Convert.ToString(remoteControlTaskId)) == 0)
                        {
                            Logger.Debug("Found TunnelUtil for taskid:" + remoteControlTaskId);
                            return tunnel;
                        }
                    }
                } catch (Exception e) {
                    Logger.Error(" *** ERROR: Failed in GetActiveTunnels method. " + e.Message);
                }

                return null; // does not have active tunnel
            }
        }

        /// <summary>
        /// Runs on its own thread: stores the properties under their task ID, then tries to pair
        /// them with a waiting UI message.
        /// </summary>
        private static void processTunnelPropertiesSubmit(object IN_tunnelProperties)
        {

            try
            {
                TunnelProperties tunnelProperties = null;

                lock (tunnelPropertiesHashTabel)
                {

                    tunnelProperties = (TunnelProperties)IN_tunnelProperties;
                    // Hashtable.Add throws on a key that is already present or on a null key; the
                    // outer catch logs it and checkIfWeCanStartTunnel is not called for this
                    // submission.
                    tunnelPropertiesHashTabel.Add(tunnelProperties.RemoteControlTaskId, tunnelProperties);
                
                }

                if (tunnelProperties != null) {

                    Logger.Info(" *** FIRST PART: of the message: Tunnel parameters: targetHost: "
                        + tunnelProperties.TargetHost
                        + " targetPort: " + tunnelProperties.TargetPort
                        + " RemoteControlTaskId: " + tunnelProperties.RemoteControlTaskId
                        + " RemoteControlType: " + tunnelProperties.RemoteControlType);

                    // Called after the lock on the properties table is released, so
                    // checkIfWeCanStartTunnel's order of taking the utils table lock and then the
                    // properties table lock is the only order used for the two locks.
                    checkIfWeCanStartTunnel(); // see if we can start already.
                              
                }


            } catch (Exception e) {

                Logger.Error(" *** ERROR: Failed in processTunnelPropertiesSubmit method. " + e.Message);
            }
            
        }


        /// <summary>
        /// This method will stop the active UDP and HTTP tunnels of the given remote control task.
        /// </summary>
        /// <param name="tunnelProperties"></param>
        public static void shutDownAllUDPAndHTTPTunnels(TunnelProperties tunnelProperties)
        {
            try
            {
                Logger.Info("Starting Thread to STOP UDP and HTTPS tunnels");
                Thread threadToKillAllTunnels = new Thread(shutDownUDPAndHTTPTunnelsThreadImpl);
                threadToKillAllTunnels.Name = "ThreadWhichKillsAllActiveTunnels";
                threadToKillAllTunnels.Start(tunnelProperties);
            }
            catch (Exception e)
            {
                Logger.Error(" *** ERROR: Failed to start 'threadToKillAllTunnels' trhead. " + e.Message);
            }
        }

        private static void shutDownUDPAndHTTPTunnelsThreadImpl(object tunnelProperties)
        {
            try
            {
                // An argument that is not a TunnelProperties throws here and is logged by the
                // outer catch.
                TunnelProperties IN_tunnelProperties = (TunnelProperties)tunnelProperties;
                if (IN_tunnelProperties.RemoteControlTaskId != null) {
                    Logger.Info("Starting to stop UDP and HTTPS tunnels");
                    
                    int numOfTunnelsShutDown = 0;
                    foreach (TunnelUtil tunnelUtil in activeTunnelsQueue)
                    {
                        // Compares against TunnelUtil.RemoteControlTaskID, which
                        // processRemoteTunnelMessageInThread sets from the UI message, not against
                        // the ID inside the attached properties.
                        if (tunnelUtil.RemoteControlTaskID.Equals(IN_tunnelProperties.RemoteControlTaskId))
                        {
                            // The UDP and HTTP stops have separate try blocks so a failure
                            // stopping one tunnel still lets the other be stopped.
                            try
                            {
                                tunnelUtil.TunnelSetup.stopUDPTunnel();
                                Logger.Info("Successfully stopped UDP tunnel for task ID: " + IN_tunnelProperties.RemoteControlTaskId);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(" **** ERROR: Failed to stop UDP tunnel for task ID: " + IN_tunnelProperties.RemoteControlTaskId + " error: " + e.Message);
                            }

                            try
                            {
                                tunnelUtil.TunnelSetup.stopHTTPunnel();
                                Logger.Info("Successfully stopped HTTP tunnel for task ID: " + IN_tunnelProperties.RemoteControlTaskId);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(" **** ERROR: Failed to stop HTTP tunnel: " + e.Message);
                            }

                            // Counts matching entries, whether or not their stops succeeded.
                            numOfTunnelsShutDown++;
                        }
                    }

                    // Exactly one match is expected; zero or several matches are logged as an
                    // error after the stops for every match have already been attempted.
                    if (numOfTunnelsShutDown != 1) {
                        Logger.Error("  **** ERROR: We had to shut down only 1 tunnel for task ID: " + IN_tunnelProperties.RemoteControlTaskId
                            + " but we actually shutdown " + numOfTunnelsShutDown
                            + " tunnels which is not correct. This means that tunnel was already disconnected.");
                    }
                } else {
                    Logger.Error(" **** ERROR: Invalid task id was provided for the tunnel shutdown.");
                }
            }
            catch (Exception e)
            {
                Logger.Error(" **** ERROR: Failed to stop UDP and HTTP tunnels: " + e.Message);
            }
        }

        /// <summary>
        /// Check if we already have parameters from both: Remote tunnel parameters and Web UI, if we do, we can start tunnel.
        /// </summary>
        private static void checkIfWeCanStartTunnel()
        {

            try
            {
                lock (tunnelUtilsHashTable)
                {

                    lock (tunnelPropertiesHashTabel)
                    {
                        // With either table empty no pair can exist, which is the normal state
                        // when the first part of a task has just arrived.
                        if (tunnelUtilsHashTable.Count >= 1 && tunnelPropertiesHashTabel.Count >= 1)
                        {
                            // logic how lists will be processing.
                            if (tunnelUtilsHashTable.Count >= tunnelPropertiesHashTabel.Count)
                            { // iterate on tunnel util hashmap
                                // go through all tunnels, start the first one which has a match.
                                foreach (Object IN_tunnelUtil in tunnelUtilsHashTable.Values)
                                {
                                    TunnelUtil tunnelUtil = (TunnelUtil)IN_tunnelUtil;
                                    TunnelProperties tunnelProperties = (TunnelProperties)tunnelPropertiesHashTabel[tunnelUtil.RemoteControlTaskID];

                                    if (tunnelProperties != null && tunnelUtil != null && tunnelUtil.RemoteControlTaskID.Equals(tunnelProperties.RemoteControlTaskId))
                                    {
                                        // WebProxy is assigned through the type name, so it is one
                                        // value shared by all TunnelProperties, refreshed from
                                        // ServerProxy on every start.
                                        TunnelProperties.WebProxy = ServerProxy.GetWebProxy();
                                        tunnelUtil.TunnelProperties = tunnelProperties;

                                        // we have a match, we can start the tunnel.
                                        Thread threadStartTunnels = new Thread(startTunnels);
                                        threadStartTunnels.Name = "StartTunnelsThread";
                                        // The start thread runs apart from these locks;
                                        // startTunnels does not touch either table.
                                        threadStartTunnels.Start(tunnelUtil);

                                        // Removing while inside the foreach is only possible
                                        // because the method returns straight after; a further
                                        // step of the enumerator would throw after the Hashtable
                                        // changed.
                                        tunnelPropertiesHashTabel.Remove(tunnelUtil.RemoteControlTaskID);
                                        tunnelUtilsHashTable.Remove(tunnelUtil.RemoteControlTaskID);

                                        return;
                                    }

                                }

                            }
                            else
                            { // iterate on tunnel properties hashmap

                                // go through all tunnels, start the first one which has a match.
                                foreach (Object IN_tunnelProperties in tunnelPropertiesHashTabel.Values)
                                {
                                    TunnelProperties tunnelProperties = (TunnelProperties)IN_tunnelProperties;
                                    TunnelUtil tunnelUtil = (TunnelUtil)tunnelUtilsHashTable[tunnelProperties.RemoteControlTaskId];

                                    if (tunnelProperties != null && tunnelUtil != null && tunnelUtil.RemoteControlTaskID.Equals(tunnelProperties.RemoteControlTaskId))
                                    {
                                        TunnelProperties.WebProxy = ServerProxy.GetWebProxy();
                                        tunnelUtil.TunnelProperties = tunnelProperties;

                                        // match found, we can start the tunnel.
                                        Thread threadStartTunnels = new Thread(startTunnels);
                                        threadStartTunnels.Name = "StartTunnelsThread";
                                        threadStartTunnels.Start(tunnelUtil);

                                        tunnelPropertiesHashTabel.Remove(tunnelUtil.RemoteControlTaskID);
                                        tunnelUtilsHashTable.Remove(tunnelUtil.RemoteControlTaskID);

                                        return;
                                    }

                                }
                            }

                        }
                        else
                        {
                            // Logged at error level even though this is the expected outcome
                            // whenever only one part of a task has arrived.
                            Logger.Error("Exited Start Tunnel method without tunnels being started because not all information have arrived.");
                        }

                    }

                }
            }
            catch (Exception e) {
                Logger.Error(" *** ERROR: Failed to start tunnel: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Runs on its own thread with the paired TunnelUtil; the entries are already gone from
        /// both tables, so a throw from processMessage leaves the task in neither table nor the
        /// active queue, and the failure is only logged.
        /// </summary>
        private static void startTunnels(object tunnelUtil)
        {
            try
            {
                TunnelSetup tunnelSetup = ((TunnelUtil)tunnelUtil).TunnelSetup;
                String messageToAgent = ((TunnelUtil)tunnelUtil).MessageToAgent;
                TunnelProperties tunnelProperties = ((TunnelUtil)tunnelUtil).TunnelProperties;

                tunnelSetup.processMessage(messageToAgent, tunnelProperties);

                // Enqueued only after processMessage returns without throwing, so GetActiveTunnels
                // and the shutdown thread see only tunnels whose setup finished.
                activeTunnelsQueue.Enqueue(tunnelUtil); // keep tunnel operational

            }
            catch (Exception e) {
                Logger.Error(" *** ERROR: Failed in startTunnels method." + e.Message);
            }
          
        }





        /// <summary>
        /// Processes a remote tunnel message received from the UI in a separate thread.
        /// The remote control task ID is also extracted.
        /// </summary>
        /// <param name="decodedMessage">The message received from the UI.</param>
        public static void processRemoteTunnelMessage(string decodedMessage)
        {

            try {

                // Parsing, the reply to the UI and the pairing all happen on this thread, so the
                // caller returns before the message is even read.
                new Thread(new ParameterizedThreadStart(processRemoteTunnelMessageInThread)) { Name = "ThreadToProcessMessageFromUI" }.Start(decodedMessage);
                startedTunnel = true;


            } catch (Exception exception) {
                Logger.Error(" *** ERROR: Failed to start 'threadToProcessMessageFromUI' trhead. " + exception.Message);
            }



        }

        /// <summary>
        /// Process the XMPP Remote tunnel message.
        /// </summary>
        /// <param name="message"></param>
        private static void processRemoteTunnelMessageInThread(object message) {

            try
            {
                String decodedMessage = (String)message;

                XmlDocument responseArgs = new XmlDocument();
                // A null XmlResolver keeps Load from fetching any external resource the document
                // refers to, such as a DTD or external entities.
                responseArgs.XmlResolver = null;
                responseArgs.Load(new StringReader(decodedMessage));

                XmlNodeList body = responseArgs.GetElementsByTagName("value");
                TunnelUtil tunnelUtil = null;

                XmlNodeList rcTaskIdItems = responseArgs.GetElementsByTagName("REMOTE-CONTROL-TASK-ID");
                XmlElement rctTaskIdElement = (XmlElement)rcTaskIdItems.Item(0);
                string rcTaskIdStr = rctTaskIdElement.FirstChild.Value.ToString() ;
                String body_str = string.Empty;

                // The payload is the inner text of the first value element that contains the text
                // UIMessageExchange; if none does, body_str stays empty.
                foreach (XmlNode node in body)
                {
                    if (node.InnerText.Contains("UIMessageExchange"))
                    {
                        body_str = node.InnerText;
                        break;
                    }
                }

                // A task ID is accepted only once, because this class only ever enqueues to
                // messageIDsQueue. A repeated ID and a message with no matching value element both
                // leave tunnelUtil null and reach the final branch below.
                if (!messageIDsQueue.Contains(Convert.ToString(rcTaskIdStr)) && !string.IsNullOrEmpty(body_str))
                {
                    Logger.Info(" *** SECOND PART: of the message from UI: " + decodedMessage);
                    // we only want first time arrived messages which have relevant data to it, ignore the rest.

                    messageIDsQueue.Enqueue(Convert.ToString(rcTaskIdStr));

                    TunnelSetup tunnelSetup = new TunnelSetup();
                    tunnelUtil = new TunnelUtil();
                    tunnelUtil.MessageToAgent = decodedMessage;
                    tunnelUtil.TunnelSetup = tunnelSetup;

                    // SecurityElement.Escape replaces the XML special characters in the payload so
                    // it can sit inside the subject element without breaking the reply's markup.
                    String subject = SecurityElement.Escape(body_str);

                    // The reply echoes the escaped payload as its subject, and its body is the
                    // setup text that TunnelSetup.Message builds from the configured STUN endpoint
                    // and server IP; that text is inserted as it is returned.
                    String response = "<message xmlns=\"\" from=\"" + HttpBindClient.Instance.XMPPUserName + "@localhost\"  to=\"dravovik@localhost\"><subject>" + subject + "</subject>"
                        + "<body>" + tunnelSetup.Message(ApplianceConfig.Instance.TunnelStunEndpoint, ServerConfig.Instance.ServerIP) + "</body></message>";

                    // deliver response back to UI
                    try
                    {
                        // A send failure is only logged; the TunnelUtil is still stored below and
                        // can still be paired and started.
                        HttpBindClient.Instance.SendMessage(response);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to send message to UI: " + e.Message + " " + e.StackTrace);
                    }
                }

                // Check if we have TunnelProperties for this tunnelUtil
                if (tunnelUtil != null) {

                    try {

                        lock (tunnelUtilsHashTable)
                        {
                            // This ID becomes the key for pairing in checkIfWeCanStartTunnel and
                            // for matching in the shutdown thread.
                            tunnelUtil.RemoteControlTaskID = rcTaskIdStr;

                            // Guards Hashtable.Add, which would throw on a key that is already
                            // present.
                            if (!tunnelUtilsHashTable.ContainsKey(rcTaskIdStr))
                            {
                                tunnelUtilsHashTable.Add(rcTaskIdStr, tunnelUtil);
                                Logger.Info("Added tunnel util with remote control task ID: " + rcTaskIdStr);

                            }
                            else
                            {
                                Logger.Info("Tunnel util with remote control task ID: " + rcTaskIdStr + " was already added. This means that we recieved message again.");
                            }

                        }

                    } catch (Exception e) {
                        Logger.Error(" *** ERROR: Failed to add tunnel util to tunnelUtilsHashTable " + e.Message + " " + e.StackTrace);
                    }


                    // Called after the utils table lock is released, for the same lock order
                    // reason as in processTunnelPropertiesSubmit.
                    checkIfWeCanStartTunnel(); // see if we can start already.

                }
                else if (tunnelUtil == null) {

                    Logger.Error(" **** NOTE: Received duplicate message from UI. It should have been Acked already by HttpBindClient class ");

                }
            }
            catch (Exception e)
            {
                Logger.Error(" **** ERROR Failed to parse message: " + e.Message + " " + e.StackTrace);
            }
        }

    }
}
