/*
 * Handles the agent's remote requests: it reports Defender product status, scan session,
 * quarantine, malware and last-update data, deletes events already submitted, applies policies and
 * stops the server. Every public entry point first checks the request's communication key with
 * CommunicationKeyIsValid. On a mismatch it returns a new ServerWorkResult with
 * ServerWorkRequestSucceeded set to false, or simply returns in ExitServer. Most handlers then
 * copy the request's LogLevel into the one logger field that all calls on this object share. They
 * call into the AVDefenderUtil, AVDefenderServiceUtil or AVDefenderInterface singletons and put
 * either a JSON string or an event list into the result. Each handler catches exceptions from its
 * body, logs the message and returns whatever result object it had built by then.
 */
using System;

/// <summary>
/// the AVDefenderEventsPoster class is an AVDefender Server Side class 
/// 
/// The AVDefenderEventsPoster is a  remote object which the Agent will call. It is 
/// created when the server is initialized. The server then publishes the object as a remote object.
/// 
/// AVDefenderEventsPoster contains a Request For the AVDefender manager
/// This request method is  exposed to the Agent remote object 
///
/// The method checks the contents of the AVDefenderRequestWorkItem
/// and performs the desired work. The result is packaged into a ServerWorkResult 
/// and is sent back to the Agent as a return from this method.
/// </summary>

namespace dradaria.agent.AVDefender.AVDefenderEventServer {
    using dradaria.agent.AVDefenderUtil;
    using dradaria.agent.AVDefenderUtil.ServerWorkResults;
    using log4net;
    using Microsoft.Win32;
    using System.Security.Principal;

    /// <summary>
    /// Deriving from MarshalByRefObject means a remote caller gets a proxy, so each interface call
    /// runs on this one instance in the server process and shares its logger state.
    /// </summary>
    public class AVDefenderEventsPoster : System.MarshalByRefObject, AVDefenderEventsInterface

    {
        /// <summary>
        /// A request's CommunicationKey must equal this constant exactly, using an ordinal,
        /// case-sensitive comparison, before any handler does work.
        /// </summary>
        private const string CommunicationKeyWithAgentToServer = "COMMUNICATION_KEY_PLACEHOLDER";

        /// <summary>
        /// One logger serves every request on this instance, so the LogLevel a handler assigns
        /// stays in effect for later calls until another handler overwrites it.
        /// </summary>
        AVDefenderServerLogger logger;
        public AVDefenderEventsPoster()
        {
            // The underlying log4net logger is named after the EventsServerMaint type, so these
            // messages appear under that logger's configuration.
            logger = new AVDefenderServerLogger(LogManager.GetLogger(typeof(EventsServerMaint)));
        }

        /// <summary>
        /// Returns true only for a non-null, non-empty key that equals the constant. A null work
        /// item makes the property access throw, and the catch then turns that into false rather
        /// than passing the exception to the caller.
        /// </summary>
        private bool CommunicationKeyIsValid(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {

            try
            {
                // The null-or-empty test runs first so that Equals is never called on a null key.
                if (string.IsNullOrEmpty(avDefenderRequestWorkItem.CommunicationKey) || !avDefenderRequestWorkItem.CommunicationKey.Equals(CommunicationKeyWithAgentToServer))
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** Invalid communication key.");
                    }
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to check if communication key ss valid. Error: {0}", e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Log the server work result before returning it back to the agent
        /// </summary>
        /// <param name="serverWorkResult">An instance of the ServerWorkResult class</param>
        private void LogServerWorkResult(ServerWorkResult serverWorkResult, AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            // Called only by GetProductStatusViaCOMServer; the other handlers do their own
            // logging, and that logging reports counts or lengths rather than full payloads.
            try
            {
                if (logger.IsDebugEnabled)
                {
                    // The two checks below are exact opposites, so exactly one debug line is
                    // written for each result: it holds the full JSON when present, or otherwise a
                    // note that no data came back.
                    if (!string.IsNullOrEmpty(serverWorkResult.WorkResultDataAsJSONString))
                    {
                        logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String: {2}",
                            avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString(),
                            serverWorkResult.WorkResultDataAsJSONString.ToString());
                    }

                    if (string.IsNullOrEmpty(serverWorkResult.WorkResultDataAsJSONString))
                    {
                        logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String: NULL Because event data was not present.",
                            avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to log server work result. Error: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the product status as a JSON string in WorkResultDataAsJSONString. With a bad
        /// key, the result has ServerWorkRequestSucceeded false and no data.
        /// </summary>
        public ServerWorkResult GetProductStatusViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                }
                else
                {
                    // Applying the caller's level before the call lets the util method log at the
                    // level the agent asked for, because it receives this same logger.
                    logger.LogLevel = avDefenderRequestWorkItem.LogLevel;

                    serverWorkResult.WorkResultDataAsJSONString = AVDefenderUtil.Instance.GetProductStatusAsJson(logger);

                    // This is reached only if GetProductStatusAsJson returned without throwing. An
                    // empty or null JSON string still counts as success.
                    serverWorkResult.ServerWorkRequestSucceeded = true;
                }

                // This runs for both the rejected-key and success branches, so a key failure is
                // also logged at debug level.
                LogServerWorkResult(serverWorkResult, avDefenderRequestWorkItem);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get Product Status. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// Returns the scan session as JSON. An empty string is treated as "no scan yet" and still
        /// counts as success.
        /// </summary>
        public ServerWorkResult GetScanSessionViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                }
                else
                {
                    logger.LogLevel = avDefenderRequestWorkItem.LogLevel;

                    serverWorkResult.WorkResultDataAsJSONString = AVDefenderUtil.Instance.GetScanSessionAsJson(logger);

                    serverWorkResult.ServerWorkRequestSucceeded = true;
                }

                // Only the length of the JSON is logged here, not its content. For example, a
                // 5000-character session logs "5000".
                if (logger.IsDebugEnabled && !string.IsNullOrEmpty(serverWorkResult.WorkResultDataAsJSONString))
                {
                    logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String (string length): {2}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString(),
                        serverWorkResult.WorkResultDataAsJSONString.Length.ToString());
                }

                if (logger.IsDebugEnabled && string.IsNullOrEmpty(serverWorkResult.WorkResultDataAsJSONString))
                {
                    logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String: Is Empty (Not a single scan has been performed)",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get Scan Session. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// Returns the quarantine items as a list in AvDefenderEvents rather than as JSON. The
        /// whole work item is passed on, so the reader can use its other fields.
        /// </summary>
        public ServerWorkResult GetQuarantineItemsViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                    // Returning early skips the log-level change and the file read, so a rejected
                    // request leaves the shared logger's level untouched.
                    return serverWorkResult;
                }

                logger.LogLevel = avDefenderRequestWorkItem.LogLevel;

                serverWorkResult.AvDefenderEvents = AVDefenderUtil.Instance.ReadQuarantineItemsFromFile(avDefenderRequestWorkItem, logger);

                // Success is set even when the reader returns null or an empty list. The agent
                // should therefore read an empty AvDefenderEvents as "nothing quarantined", not as
                // a failure.
                serverWorkResult.ServerWorkRequestSucceeded = true;

                if (serverWorkResult.AvDefenderEvents != null && logger != null && logger.IsInfoEnabled)
                {
                    logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of AV Defender Quarantine Events: {2}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString(),
                        serverWorkResult.AvDefenderEvents.Count.ToString());
                }

                // For a non-empty list only the line above is written. For an empty list both
                // lines can be written, each showing 0. For null only this line is written.
                if (serverWorkResult.AvDefenderEvents == null || 
                    serverWorkResult.AvDefenderEvents.Count == 0)
                {
                    if (logger != null && logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of AV Defender Quarantine Events: 0",
                            avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender Quarantine Events. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// Reads malware events from files matched by the "*MALWARE_EVENTS*" pattern. The helper
        /// takes the logger's Log member rather than the wrapper itself.
        /// </summary>
        public ServerWorkResult GetMalwareItemsViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                    return serverWorkResult;
                }

                logger.LogLevel = avDefenderRequestWorkItem.LogLevel;

                // If this throws, the catch leaves AvDefenderEvents unset and
                // ServerWorkRequestSucceeded as the new ServerWorkResult created it.
                serverWorkResult.AvDefenderEvents = AVDefenderServiceUtil.Instance.GeEventsFromFile("*MALWARE_EVENTS*", logger.Log);

                serverWorkResult.ServerWorkRequestSucceeded = true;

                if (serverWorkResult.AvDefenderEvents != null && logger != null && logger.IsInfoEnabled)
                {
                    logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of Malware Events: {2}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString(),
                        serverWorkResult.AvDefenderEvents.Count.ToString());
                }

                if (serverWorkResult.AvDefenderEvents == null ||
                    serverWorkResult.AvDefenderEvents.Count == 0)
                {
                    if (logger != null && logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of Malware Events: 0",
                            avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender Malware Events. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// Deletes stored events whose IDs the agent has already submitted, with the request Type
        /// choosing the malware or quarantine store. ServerWorkRequestSucceeded is set to true only
        /// when the delete helper reports success.
        /// </summary>
        public ServerWorkResult DeleteSubmittedAVDefenderEventsViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                    return serverWorkResult;
                }

                logger.LogLevel = avDefenderRequestWorkItem.LogLevel;

                // An empty or null ID list is only logged as an error. No delete is tried, and the
                // result goes back without success being set.
                if (!string.IsNullOrEmpty(avDefenderRequestWorkItem.SubmittedEventIDs))
                {
                    // IDs arrive joined by colons. For example, "12:15:20" becomes the three IDs
                    // "12", "15" and "20".
                    string[] submittedEventIDs = avDefenderRequestWorkItem.SubmittedEventIDs.Split(':');

                    // Any Type other than the two delete types leaves this empty, and the empty
                    // value is still passed to the delete helper.
                    string malOrQuar = string.Empty;
                    if (avDefenderRequestWorkItem.Type == "DELETE_SUBMITTED_MALWARE_EVENTS")
                    {
                        malOrQuar = "MALWARE_EVENTS";
                    }
                    if (avDefenderRequestWorkItem.Type == "DELETE_SUBMITTED_QUAR_EVENTS")
                    {
                        malOrQuar = "QUARANTINE_EVENTS";
                    }

                    bool deleteResult = AVDefenderUtil.Instance.DeleteSubmitttedEvents(submittedEventIDs, malOrQuar, logger);
                    // A false delete result does not reset the flag; it keeps the value the new
                    // ServerWorkResult was created with.
                    if (deleteResult)
                    {
                        serverWorkResult.ServerWorkRequestSucceeded = true;
                    }

                    // The log shows the original colon-joined ID string, not the split array.
                    if (logger != null && logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(" For request Type: {0} Work result was: {1}. Submitted Events: {2}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString(),
                        avDefenderRequestWorkItem.SubmittedEventIDs.ToString());
                    }
                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** Submitted quarantine events ID list was null.");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender Events. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// Returns the message of the newest update event file as the JSON string. A missing event
        /// or an empty message leaves the string unset but still counts as success.
        /// </summary>
        public ServerWorkResult GetLastUpdateStatusViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                    return serverWorkResult;
                }

                logger.LogLevel = avDefenderRequestWorkItem.LogLevel;

                // Only the newest file matching "*UPDATE*" is used, so older update results are
                // never reported.
                AVDefenderEvent avDefenderUpdateEvent = AVDefenderServiceUtil.Instance.GeTheNewestEventFile(
                    "*UPDATE*", logger.Log);

                if (avDefenderUpdateEvent != null && !string.IsNullOrEmpty(avDefenderUpdateEvent.EventMessage))
                {
                    serverWorkResult.WorkResultDataAsJSONString = avDefenderUpdateEvent.EventMessage;
                }
            
                serverWorkResult.ServerWorkRequestSucceeded = true;

                if (avDefenderUpdateEvent != null && !string.IsNullOrEmpty(avDefenderUpdateEvent.EventMessage) && logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat(" For request Type: {0} Work result was: {1}. EventMessage: {2}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString(),
                        avDefenderUpdateEvent.EventMessage.ToString());
                }

                // When no update event is found at all, neither debug line is written, because
                // both need a non-null event.
                if (avDefenderUpdateEvent != null && string.IsNullOrEmpty(avDefenderUpdateEvent.EventMessage) && logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat(" For request Type: {0} Work result was: {1}. EventMessage: No Event Data.",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to get Last Update Status. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// The helper builds the whole result, including the success flag. Unlike the read
        /// handlers, this method does not apply the request's LogLevel, so logging follows whatever
        /// level an earlier request left on the shared logger.
        /// </summary>
        public ServerWorkResult AddPolicyViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                    return serverWorkResult;
                }

                serverWorkResult = AVDefenderUtil.Instance.AddPolicyAndCheckIfItWasApplied(avDefenderRequestWorkItem, logger);
                // A null from the helper is replaced with a fresh result, so the agent always gets
                // an object back and the logging below never dereferences null.
                if (serverWorkResult == null)
                {
                    serverWorkResult = new ServerWorkResult();
                }

                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat(" For request Type: {0} Work result was: {1}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to Add Policy. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// After the key check this handler only writes a debug line. It calls no scan helper, so
        /// the result keeps the values the new ServerWorkResult was created with.
        /// </summary>
        public ServerWorkResult ExecuteScanViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            ServerWorkResult serverWorkResult = new ServerWorkResult();
            try
            {
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    serverWorkResult.ServerWorkRequestSucceeded = false;
                    return serverWorkResult;
                }

                // Any exception from this debug call is caught below and logged, and the unchanged
                // result is still returned.
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat(" For request Type: {0} Work result was: {1}. EventMessage: {2}",
                        avDefenderRequestWorkItem.Type.ToString(), serverWorkResult.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to Execute Scan. Error: {0}", e.Message);
                }
            }
            return serverWorkResult;
        }

        /// <summary>
        /// Stops the server for a request with a valid key. Nothing is returned, so the agent
        /// cannot tell whether the key was accepted.
        /// </summary>
        public void ExitServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem)
        {
            try
            {
                // With a bad key the method returns at once, leaving the event thread and the
                // shutdown event untouched.
                if (!CommunicationKeyIsValid(avDefenderRequestWorkItem))
                {
                    return;
                }

                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.Debug(" Exit Requested. Exiting Server"); 
                }

                // The Bitdefender event thread is stopped before ServerShutDownEvent is signalled,
                // so the event catcher is asked to stop before anything waiting on that event
                // carries on. If the stop call throws, the event is never signalled.
                AVDefenderInterface.Instance.StopThreadWhichCatchesBitdefenderEvents();
                AVDefenderInterface.Instance.ServerShutDownEvent.Set();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to Exit Server. Error: {0}", e.Message);
                }
            }
        }
    }
}
