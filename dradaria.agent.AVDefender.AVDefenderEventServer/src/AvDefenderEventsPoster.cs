/*
 * Answers remote requests from a client process for antivirus status, event records, policy and
 * server-address data, and for server shutdown, by handing each request to shared singleton
 * helpers and wrapping their output in a ServerWorkResult. Every public method first checks the
 * request's communication key through IsValidCommunicationKey and does no work when it fails. Most
 * methods then copy the request's log level onto one logger shared by all calls, call a helper,
 * set the success flag and log a summary. Each public method catches all exceptions, logs only the
 * message and still returns whatever response it had built so far, so callers get a result object
 * rather than an exception.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Timers;
using dradaria.agent.AVDefenderUtil;
using dradaria.agent.AVDefenderUtil.ServerWorkResults;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    /// <summary>
    /// Contract the client calls through: one method per kind of request, each taking the whole
    /// work item so the key, type, log level and any payload travel together. ExitServer returns
    /// nothing, so a caller cannot tell whether shutdown was started.
    /// </summary>
    public interface IAvDefenderEvents
    {
        ServerWorkResult GetProductStatus(AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetScanSession(AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetQuarantineItemsFromMonitoringFile(AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetEventItems(AVDefenderRequestWorkItem workItem);

        ServerWorkResult DeletePersistedEvents(
            AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetLastUpdateStatus(AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetScanDetails(AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetAppliedPolicy(AVDefenderRequestWorkItem workItem);

        ServerWorkResult AddPolicy(AVDefenderRequestWorkItem workItem);

        ServerWorkResult SetServerAddress(AVDefenderRequestWorkItem workItem);

        ServerWorkResult GetServerAddress(AVDefenderRequestWorkItem workItem);

        void ExitServer(AVDefenderRequestWorkItem workItem);
    }

    /// <summary>
    /// Derives from MarshalByRefObject so remote callers reach this single instance through a proxy
    /// and every call runs in the server's domain against the same _logger. Because calls can
    /// interleave, the logger's level is whatever the most recent request set.
    /// </summary>
    public class AvDefenderEventsPoster : System.MarshalByRefObject, IAvDefenderEvents
    {
        /// <summary>
        /// Shared by every request; methods that assign LogLevel change it for later calls too,
        /// including AddPolicy, ExitServer and the address and applied-policy methods, which never
        /// set it themselves.
        /// </summary>
        private readonly AVDefenderServerLogger _logger;

        /// <summary>
        /// The log4net logger is looked up by the EventsServerMaint type, so entries from this
        /// class appear under that logger's name rather than this class's.
        /// </summary>
        public AvDefenderEventsPoster()
        {
            _logger = new AVDefenderServerLogger(log4net.LogManager.GetLogger(typeof(EventsServerMaint)));
        }

        /// <summary>
        /// Returns product status as a JSON string built by the shared helper; it is the only
        /// method that logs its result through LogServerWorkResult.
        /// </summary>
        public ServerWorkResult GetProductStatus(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                }
                else
                {
                    // Applied only after the key check, so a rejected request cannot change the
                    // shared logger's level.
                    _logger.LogLevel = workItem.LogLevel;

                    response.WorkResultDataAsJSONString = AVDefenderUtil.Instance.GetProductStatusAsJson(_logger);

                    response.ServerWorkRequestSucceeded = true;
                }

                // Runs for both valid and rejected keys, so a rejected request is also logged at
                // debug level with its empty JSON result.
                LogServerWorkResult(response, workItem);

            }

            catch (System.Exception exception)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get Product Status. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Reads stored event records of the kind named by workItem.Type and returns them in
        /// AvDefenderEvents. The type selects a file-name wildcard, for example "QUARANTINE_EVENTS"
        /// becomes "*QUARANTINE_EVENTS*".
        /// </summary>
        public ServerWorkResult GetEventItems(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                    return response;
                }

                _logger.LogLevel = workItem.LogLevel;

                // Blocks until the event listeners report they are initialised, so no file is read
                // before the helper's wait returns.
                AVDefenderUtil.Instance.WaitForEpegEventListenersInitialization(_logger);

                ArrayList avDefenderEvents = null;

                // Four types read through GeEventsFromFile and two through GeEventsFromFileS; the
                // mapping must stay in step with the type names used by DeletePersistedEvents.
                switch (workItem.Type)
                {
                    case "MALWARE_EVENTS":
                        avDefenderEvents = AVDefenderServiceUtil.Instance.GeEventsFromFile("*MALWARE_EVENTS*", _logger.Log);
                        break;

                    case "QUARANTINE_EVENTS":
                        avDefenderEvents =
                            AVDefenderServiceUtil.Instance.GeEventsFromFile("*QUARANTINE_EVENTS*", _logger.Log);
                        break;

                    case "BEHAVIOUR_SCAN":
                        avDefenderEvents =
                            AVDefenderServiceUtil.Instance.GeEventsFromFile("*BEHAVIOUR_SCAN*", _logger.Log);
                        break;

                    case "ALL_FREYA_EVENTS":
                        avDefenderEvents =
                            AVDefenderServiceUtil.Instance.GeEventsFromFile("*ALL_FREYA_EVENTS*", _logger.Log);
                        break;

                    case "SCAN_LOG":
                        avDefenderEvents = AVDefenderServiceUtil.Instance.GeEventsFromFileS("*SCAN_LOG*", _logger.Log);
                        break;
                    case "ANTIPHISHING_EVENTS":
                        avDefenderEvents = AVDefenderServiceUtil.Instance.GeEventsFromFileS("*ANTIPHISHING_EVENTS*", _logger.Log);
                        break;

                    // An unsupported type leaves avDefenderEvents null, so execution reaches the
                    // else branch below and also logs zero events alongside the error text set
                    // here.
                    default:
                        response.WorkResultError = " *** ERROR *** Request was made for unsupported type of events.";
                        response.ServerWorkRequestSucceeded = false;
                        break;
                }

                // The success flag is set only when a reader returned a list; a null from a
                // supported type leaves the flag untouched and is logged as zero events.
                if (avDefenderEvents != null)
                {
                    response.AvDefenderEvents = avDefenderEvents;

                    response.ServerWorkRequestSucceeded = true;

                    if (_logger != null && _logger.IsInfoEnabled)
                    {
                        // The count comes from the returned list; an empty non-null list is still
                        // reported as success with a count of 0.
                        _logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of Malware Events: {2}",
                            workItem.Type, response.ServerWorkRequestSucceeded.ToString(),
                            response.AvDefenderEvents.Count.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    if (avDefenderEvents == null && _logger != null && _logger.IsInfoEnabled)
                    {
                        _logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of Events: 0",
                            workItem.Type, response.ServerWorkRequestSucceeded.ToString());
                    }
                }
            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender Malware Events. Error: {0}", exception.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// Returns the scan session as JSON; unlike GetProductStatus it logs only the string's
        /// length, so large sessions do not go into the log.
        /// </summary>
        public ServerWorkResult GetScanSession(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                }
                else
                {
                    _logger.LogLevel = workItem.LogLevel;

                    response.WorkResultDataAsJSONString = AVDefenderUtil.Instance.GetScanSessionAsJson(_logger);

                    response.ServerWorkRequestSucceeded = true;
                }

                // Exactly one of this and the next block runs when debug is on, chosen by whether
                // the JSON is empty.
                if (_logger.IsDebugEnabled && !string.IsNullOrEmpty(response.WorkResultDataAsJSONString))
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String (string length): {2}",
                        workItem.Type, response.ServerWorkRequestSucceeded.ToString(), response.WorkResultDataAsJSONString.Length.ToString(CultureInfo.InvariantCulture));
                }

                if (_logger.IsDebugEnabled && string.IsNullOrEmpty(response.WorkResultDataAsJSONString))
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String: Is Empty (Not a single scan has been performed)",
                        workItem.Type, response.ServerWorkRequestSucceeded.ToString());
                }

            }

            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get Scan Session. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Returns quarantine items read from the monitoring file by the shared helper, which
        /// receives the whole work item.
        /// </summary>
        public ServerWorkResult GetQuarantineItemsFromMonitoringFile(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                    return response;
                }

                _logger.LogLevel = workItem.LogLevel;

                response.AvDefenderEvents = AVDefenderUtil.Instance.ReadQuarantineItemsFromFile(workItem, _logger);

                // Set before the result is inspected, so a null or empty list still counts as
                // success.
                response.ServerWorkRequestSucceeded = true;

                if (response.AvDefenderEvents != null && _logger != null && _logger.IsInfoEnabled)
                {
                    _logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of AV Defender Quarantine Events: {2}",
                        workItem.Type, response.ServerWorkRequestSucceeded.ToString(),
                        response.AvDefenderEvents.Count.ToString(CultureInfo.InvariantCulture));
                }

                // An empty non-null list passes both checks, so it is logged twice, once with a
                // count of 0 from the block above and once here.
                if (response.AvDefenderEvents == null || response.AvDefenderEvents.Count == 0)
                {
                    if (_logger != null && _logger.IsInfoEnabled)
                    {
                        _logger.InfoFormat(" For request Type: {0} Work result was: {1}. Number of AV Defender Quarantine Events: 0",
                        workItem.Type, response.ServerWorkRequestSucceeded.ToString());
                    }
                }

            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender Quarantine Events. Error: {0}", exception.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// Deletes stored records whose IDs the client has already received. SubmittedEventIDs is
        /// colon-separated, and the request type is mapped to the same event-type name
        /// GetEventItems uses to find those records.
        /// </summary>
        public ServerWorkResult DeletePersistedEvents(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                    return response;
                }

                _logger.LogLevel = workItem.LogLevel;

                if (!string.IsNullOrEmpty(workItem.SubmittedEventIDs))
                {
                    // Split keeps empty entries, so "12::20" gives three IDs, "12", "" and "20",
                    // and all three are passed on.
                    var eventIds = workItem.SubmittedEventIDs.Split(':');

                    string eventType;

                    switch (workItem.Type)
                    {
                        case "DELETE_SUBMITTED_MALWARE_EVENTS":
                            eventType = "MALWARE_EVENTS";
                            break;

                        case "DELETE_SUBMITTED_QUAR_EVENTS":
                            eventType = "QUARANTINE_EVENTS";
                            break;

                        case "DELETE_SUBMITTED_SCAN_DETAILS_RECORD":
                            eventType = "SCAN_LOG";
                            break;

                        // The double underscore in the request name is matched as written; a
                        // client sending a single underscore falls to the default branch.
                        case "DELETE_SUBMITTED_GENERAL_FREYA__EVENTS":
                            eventType = "ALL_FREYA_EVENTS";
                            break;

                        case "DELETE_SUBMITTED_ANTIPHISHING_EVENTS":
                            eventType = "ANTIPHISHING_EVENTS";
                            break;
                        case "DELETE_SUBMITTED_BEHAVIOUR_SCAN_EVENTS":
                            eventType = "BEHAVIOUR_SCAN";
                            break;

                        // Returns before any deletion is attempted; this method never sets the
                        // success flag on this path.
                        default:
                            if (_logger.IsErrorEnabled)
                            {
                                _logger.ErrorFormat(" *** ERROR *** Found unsupported type for record deletion: {0} server call to delete record(s) FAILED. (Server call was not invoked.)", workItem.Type);
                            }
                            return response;
                    }

                    // The success flag becomes true only when the helper reports true; a false
                    // result leaves it unset and is still logged with the submitted IDs.
                    var result = AVDefenderUtil.Instance.DeleteSubmitttedEvents(eventIds, eventType, _logger);

                    if (result)
                    {
                        response.ServerWorkRequestSucceeded = true;
                    }

                    if (_logger != null && _logger.IsInfoEnabled)
                    {
                        _logger.InfoFormat(" For request Type: {0} Work result was: {1}. Submitted Events: {2}", workItem.Type,
                            response.ServerWorkRequestSucceeded.ToString(), workItem.SubmittedEventIDs);
                    }
                }
                else
                {
                    // Reached for both null and empty ID strings; nothing is deleted and the
                    // success flag is never set.
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat(" *** ERROR *** Submitted quarantine events ID list was null.");
                    }
                }
            }

            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender Events. Error: {0}", exception.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// Reports the last update status by taking the newest file matching "*UPDATE*" and
        /// returning its event message as the JSON string.
        /// </summary>
        public ServerWorkResult GetLastUpdateStatus(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                    return response;
                }

                _logger.LogLevel = workItem.LogLevel;

                var mostRecentEvent = AVDefenderServiceUtil.Instance.GeTheNewestEventFile("*UPDATE*", _logger.Log);

                // The JSON string is filled only for a non-empty message; a missing file or empty
                // message leaves it unset.
                if (mostRecentEvent != null && !string.IsNullOrEmpty(mostRecentEvent.EventMessage))
                {
                    response.WorkResultDataAsJSONString = mostRecentEvent.EventMessage;
                }

                // Success is reported even when no update event was found, so callers must check
                // the JSON string, not just the flag.
                response.ServerWorkRequestSucceeded = true;

                if (mostRecentEvent != null && !string.IsNullOrEmpty(mostRecentEvent.EventMessage) && _logger != null && _logger.IsDebugEnabled)
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}. EventMessage: {2}",
                        workItem.Type, response.ServerWorkRequestSucceeded.ToString(),
                        mostRecentEvent.EventMessage);
                }

                // When no event was found at all, neither debug line runs, so that case leaves no
                // trace in the log.
                if (mostRecentEvent != null && string.IsNullOrEmpty(mostRecentEvent.EventMessage) && _logger != null && _logger.IsDebugEnabled)
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}. EventMessage: No Event Data.",
                        workItem.Type, response.ServerWorkRequestSucceeded.ToString());
                }

            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get Last Update Status. Error: {0}", exception.Message);
                }
            }

            return response;


        }

        /// <summary>
        /// Delegates policy handling and the applied check to the shared helper and returns the
        /// helper's result object in place of the local one.
        /// </summary>
        public ServerWorkResult AddPolicy(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                    return response;
                }

                // A null from the helper is replaced by a fresh result so the log line below can
                // read the flag; if the helper throws, the earlier response is returned.
                response = AVDefenderUtil.Instance.AddPolicyAndCheckIfItWasApplied(workItem, _logger) ?? new ServerWorkResult();

                if (_logger != null && _logger.IsInfoEnabled)
                {
                    _logger.InfoFormat(" For request Type: {0} Work result was: {1}", workItem.Type,
                        response.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to Add Policy. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Shuts the server down after a valid key: it stops the events thread first and then
        /// signals the shutdown event on the same singleton.
        /// </summary>
        public void ExitServer(AVDefenderRequestWorkItem workItem)
        {
            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    return;
                }

                if (_logger != null && _logger.IsDebugEnabled)
                {
                    _logger.Debug(" Exit Requested. Exiting Server");
                }

                AvDefender.Instance.StopBitdefenderEventsThread();
                // Set only after the thread stop returns, so the signal is never raised while that
                // stop is still running; if the stop throws, this line is skipped and the event is
                // not set.
                AvDefender.Instance.ServerShutDownEvent.Set();
            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to Exit Server. Error: {0}", exception.Message);
                }
            }
        }

        /// <summary>
        /// Returns the SCAN_LOG records directly, like the SCAN_LOG branch of GetEventItems but
        /// without waiting for listener initialisation first.
        /// </summary>
        public ServerWorkResult GetScanDetails(AVDefenderRequestWorkItem workItem)
        {
            var response = new ServerWorkResult();

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    response.ServerWorkRequestSucceeded = false;
                    return response;
                }

                _logger.LogLevel = workItem.LogLevel;

                response.AvDefenderEvents =
                    AVDefenderServiceUtil.Instance.GeEventsFromFileS("*SCAN_LOG*", _logger.Log);


                // Set whether or not any records were read.
                response.ServerWorkRequestSucceeded = true;

                if (_logger != null && _logger.IsInfoEnabled)
                {
                    _logger.InfoFormat(" For request Type: {0} Work result was: {1}", workItem.Type,
                        response.ServerWorkRequestSucceeded.ToString());
                }
            }

            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get scan details. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Starts from a failed result with error text, so a rejected key or an exception before
        /// the helper returns yields that preset failure.
        /// </summary>
        public ServerWorkResult GetAppliedPolicy(AVDefenderRequestWorkItem workItem)
        {
            var response =
                new ServerWorkResult
                    {
                        ServerWorkRequestSucceeded = false,
                        WorkResultError = " *** ERROR *** Failed to check for applied policy."
                    };

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.Error(" *** ERROR *** Failed to get applied policy via COM server. Communication key is not valid.");
                    }

                    return response;
                }


                // A null from the helper becomes a fresh result, dropping the preset error text;
                // the helper's own result otherwise replaces it whole.
                response = AVDefenderUtil.Instance.GetAppliedPolicy(workItem, _logger) ?? new ServerWorkResult();

                if (_logger != null && _logger.IsDebugEnabled)
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}", workItem.Type,
                        response.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get applied policy via COM server. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Forwards the whole work item to the shared helper and returns its result; the preset
        /// failure is returned when the key is rejected or the call throws.
        /// </summary>
        public ServerWorkResult SetServerAddress(AVDefenderRequestWorkItem workItem)
        {
            var response =
                new ServerWorkResult
                {
                    ServerWorkRequestSucceeded = false,
                    WorkResultError = " *** ERROR *** Failed to set server address."
                };

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.Error(" *** ERROR *** Failed to set server address via COM server. Communication key is not valid.");
                    }

                    return response;
                }

                
                // No null replacement here, unlike GetAppliedPolicy, so a null from the helper is
                // returned to the caller as null.
                response = AVDefenderUtil.Instance.SetServerAddress(workItem,_logger);

                if (_logger != null && _logger.IsDebugEnabled)
                {
                    _logger.DebugFormat(" For request set server address, Work result was: {0}", response.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to set server address via COM server. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Reads the address through the shared helper, which gets only the logger and not the work
        /// item.
        /// </summary>
        public ServerWorkResult GetServerAddress(AVDefenderRequestWorkItem workItem)
        {
            var response =
                new ServerWorkResult
                {
                    ServerWorkRequestSucceeded = false,
                    WorkResultError = " *** ERROR *** Failed to get server address."
                };

            try
            {
                if (!IsValidCommunicationKey(workItem))
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.Error(" *** ERROR *** Failed to get server address via COM server. Communication key is not valid.");
                    }

                    return response;
                }


                // As in SetServerAddress, a null from the helper is passed straight back to the
                // caller.
                response = AVDefenderUtil.Instance.GetServerAddress(_logger);

                if (_logger != null && _logger.IsDebugEnabled)
                {
                    _logger.DebugFormat(" For request get server address, Work result was: {0}", response.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (System.Exception exception)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to get server address via COM server. Error: {0}", exception.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Gate used by every public method: true only when the key is non-null, non-empty and
        /// equal to a fixed literal under ordinal, case-sensitive comparison.
        /// </summary>
        private bool IsValidCommunicationKey(AVDefenderRequestWorkItem workItem)
        {
            try
            {
                // The empty check comes first, so Equals is only called on a non-empty key.
                if (string.IsNullOrEmpty(workItem.CommunicationKey)
                    || !workItem.CommunicationKey.Equals("COMMUNICATION_KEY_PLACEHOLDER"))
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat(" *** ERROR *** Invalid communication key.");
                    }

                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to check if communication key ss valid. Error: {0}", exception.Message);
                }

            }

            return false;
        }

        /// <summary>
        /// Debug-only logging of a JSON result: returns at once when debug is off, otherwise writes
        /// the full JSON or a note that it is absent.
        /// </summary>
        private void LogServerWorkResult(ServerWorkResult result, AVDefenderRequestWorkItem workItem)
        {
            try
            {
                if (!_logger.IsDebugEnabled)
                    return;

                // The two conditions are complements, so exactly one message is written per call.
                if (!string.IsNullOrEmpty(result.WorkResultDataAsJSONString))
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String: {2}",
                        workItem.Type, result.ServerWorkRequestSucceeded.ToString(), result.WorkResultDataAsJSONString);
                }

                if (string.IsNullOrEmpty(result.WorkResultDataAsJSONString))
                {
                    _logger.DebugFormat(" For request Type: {0} Work result was: {1}. Work result as JSON String: NULL Because event data was not present.",
                        workItem.Type, result.ServerWorkRequestSucceeded.ToString());
                }
            }
            catch (Exception exception)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat(" *** ERROR *** Failed to log server work result. Error: {0}", exception.Message);
                }
            }
        }

    }

}
