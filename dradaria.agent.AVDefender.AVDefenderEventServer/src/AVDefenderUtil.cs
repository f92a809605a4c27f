/*
 * Carries server requests to AvDefender.Instance and reads back results, either directly or from
 * the event files written into the AV Defender events directory. Most requests first call
 * WaitForEpegEventListenersInitialization. They then either call AvDefender and check its answer,
 * or trigger an action and poll through MonitorIfEventFileGotCreated for a matching event file
 * stamped after the action began. GetProductStatusAsJson, AddPolicyAndCheckIfItWasApplied and
 * GetAppliedPolicy share _communicationLock, so these three never overlap on the one instance; the
 * other methods run without it. Exceptions are logged and show up as null, false or a failed
 * ServerWorkResult, never rethrown.
 */
using dradaria.agent.AVDefenderUtil;
using dradaria.agent.AVDefenderUtil.ServerWorkResults;
using EpagManagerLib;
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace dradaria.agent.AVDefender.AVDefenderEventServer {
    public class AVDefenderUtil {
        private static AVDefenderUtil _obj;

        public static AVDefenderUtil Instance {
            get {
                // Created on first access to Instance; the constructor is private, so this
                // property is the only way to get an object.
                return _obj ?? (_obj = new AVDefenderUtil());
            }
        }

        /// <summary>
        /// Returns the message text of the first product-status event file written after the
        /// request was raised. It returns null if none appears within 60000 ms or if anything
        /// throws.
        /// </summary>
        public string GetProductStatusAsJson(AVDefenderServerLogger logger) {
            lock (_communicationLock) {
                if (logger.IsInfoEnabled) {
                    logger.InfoFormat("*********************************");
                    logger.InfoFormat("Starting call for product status.");
                    logger.InfoFormat("*********************************");
                }
                string resultJsonText = null;

                try {
                    // To make sure that COM Threads are started.
                    WaitForEpegEventListenersInitialization(logger);

                    // The time is taken before the event is raised, so any file stamped later than
                    // this belongs to this request and older status files are ignored.
                    DateTime dt = DateTime.Now;
                    AvDefender.Instance.RaiseEventForProductStatus();
                    // 60000 ms lets MonitorIfEventFileGotCreated make up to 12 passes of 5 seconds
                    // each.
                    AVDefenderEvent avDefenderLastestEventFile = MonitorIfEventFileGotCreated(dt, 60000, "201_PRODUCT_STATUS*", logger);

                    if (avDefenderLastestEventFile != null) {
                        resultJsonText = avDefenderLastestEventFile.EventMessage;
                    }

                    if (logger.IsInfoEnabled) {
                        logger.InfoFormat("********************************");
                        logger.InfoFormat("Finished call for product status.");
                        logger.InfoFormat("********************************");
                    }

                    return resultJsonText;
                } catch (Exception ex) {
                    if (logger.IsErrorEnabled) {
                        logger.ErrorFormat(" *** ERROR *** Failed to get Product Status as JSON string. Error: {0}", ex.StackTrace);
                    }
                }
                return resultJsonText;
            }
        }

        /// <summary>
        /// Reads the newest existing file matching *SCAN_LOG* with no wait for the COM listeners
        /// and no lock. It returns its message text, or null when no file is found or reading
        /// fails.
        /// </summary>
        public string GetScanSessionAsJson(AVDefenderServerLogger logger) {
            try {
                AVDefenderEvent avLatestEventFile = AVDefenderServiceUtil.Instance.GeTheNewestEventFile("*SCAN_LOG*", logger.Log);
                if (avLatestEventFile != null) {
                    return avLatestEventFile.EventMessage;
                }
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Failed to get Scan Session as JSON string. Error: {0}", ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Waits for the listeners, then returns the events read from the file matching
        /// *QUARANTINE_EVENTS*. It returns null when reading fails.
        /// </summary>
        public ArrayList ReadQuarantineItemsFromFile(AVDefenderRequestWorkItem workItem, AVDefenderServerLogger logger) {
            try {
                ArrayList avDefenderEvens = null;
                WaitForEpegEventListenersInitialization(logger);
                avDefenderEvens = AVDefenderServiceUtil.Instance.GeEventsFromFile("*QUARANTINE_EVENTS*", logger.Log);
                if (logger.IsInfoEnabled && avDefenderEvens != null) {
                    logger.InfoFormat("Read quarantine items from file. {0}", avDefenderEvens.Count.ToString());
                }
                return avDefenderEvens;
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Failed to get AV Defender  Quarantine Events ( AVDefenderUtil class. ). Error: {0}", ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Submits the policy to AvDefender and waits up to workItem.PolicyTimeOut for its status
        /// event file. It returns a ServerWorkResult that starts as failed and is set to succeeded
        /// only by the checks below. It returns null if an exception escapes.
        /// </summary>
        public ServerWorkResult AddPolicyAndCheckIfItWasApplied(AVDefenderRequestWorkItem workItem, AVDefenderServerLogger logger) {
            lock (_communicationLock) {
                try {
                    if (logger.IsInfoEnabled) {
                        logger.Info("************************");
                        logger.Info("Starting to apply policy");
                        logger.Info("************************");
                        logger.InfoFormat("Policy location: {0}", workItem.PolicyFullNameFileLocation);
                    }

                    ServerWorkResult avDefenderProfileApplyResult = new ServerWorkResult();
                    avDefenderProfileApplyResult.ServerWorkRequestSucceeded = false;
                    avDefenderProfileApplyResult.WorkResultError = " *** ERROR *** Failed to apply policy.";
                    // To make sure that COM Threads are started.
                    WaitForEpegEventListenersInitialization(logger);

                    // When the events directory is missing, the policy is never submitted and the
                    // result carries the directory error.
                    if (Directory.Exists(AVDefenderIOUtil.Instance.AVDefenderEventsDirectory())) {
                        String policyEventNameFilter = string.Empty;

                        // Update work items report through 102_LOG_POLICY_STATUS files and
                        // ordinary policies through 101_POLICY_STATUS files. For a policy named P
                        // the filter is 101_POLICY_STATUS_P*.
                        if (workItem.UpdateServerWorkItem) {
                            policyEventNameFilter = "102_LOG_POLICY_STATUS_" + workItem.PolicyName + "*";
                        } else {
                            policyEventNameFilter = "101_POLICY_STATUS_" + workItem.PolicyName + "*";
                        }

                        if (logger.IsInfoEnabled) {
                            logger.InfoFormat("Created file filter for policy apply event: {0}", policyEventNameFilter);
                        }

                        if (logger.IsWarnEnabled) {
                            logger.WarnFormat("Submitting policy to Bitdefender. Policy location: {0}", workItem.PolicyFullNameFileLocation);
                        }
                        // Taken just before AddPolicy so that status files left by earlier runs of
                        // the same policy are older and are skipped.
                        DateTime dt = DateTime.Now;
                        AvDefender.Instance.AddPolicy(workItem.PolicyFullNameFileLocation, workItem.PolicyRunInterval);

                        AVDefenderEvent avDefenderPolicyEvenFile = MonitorIfEventFileGotCreated(dt, workItem.PolicyTimeOut, policyEventNameFilter, logger);

                        // No status event in time counts as success only when the caller said it
                        // does not wait for a response; otherwise the result stays failed with the
                        // waiting error.
                        if (avDefenderPolicyEvenFile == null) {
                            if (!workItem.WaitForResponse) {
                                avDefenderProfileApplyResult.ServerWorkRequestSucceeded = true;
                                avDefenderProfileApplyResult.WorkResultError = string.Empty;
                                if (logger.IsWarnEnabled) {
                                    logger.Warn(" *** WARN *** set ServerWorkRequestSucceeded as TRUE, due to WaitForResponse = FALSE");
                                }
                            } else {
                                avDefenderProfileApplyResult.WorkResultError = " ***ERROR *** Waited for policy successfully executed event it never occurred.";
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat(" ***ERROR *** Waited for policy successfully executed event  for: {0} seconds and it never occurred.", 900000.ToString());
                                }
                            }
                        } else {
                            // Success for an ordinary policy needs subtype 7, a run interval of 0
                            // and the exact description text. When the subtype and interval match
                            // but the description differs, the description and data are still
                            // copied into the result while it stays failed. Any other subtype or
                            // interval leaves the default failure untouched.
                            if (workItem.UpdateServerWorkItem == false) {
                                SimEpagEvent dummyEvent = new SimEpagEvent(avDefenderPolicyEvenFile.EventMessage, logger.Log, true);
                                if (dummyEvent.SubType == 7 && workItem.PolicyRunInterval == 0) {
                                    if (dummyEvent.Description.Equals("Policy run stopped/succeeded")) {
                                        avDefenderProfileApplyResult.ServerWorkRequestSucceeded = true;
                                        avDefenderProfileApplyResult.WorkResultError = string.Empty;
                                        if (logger.IsInfoEnabled) {
                                            logger.Info("Policy run stopped/succeeded description was found in vent. Setting ServerWorkRequestSucceeded value to true");
                                        }
                                    }
                                    avDefenderProfileApplyResult.WorkResultDescription = dummyEvent.Description;
                                    // The event's File value is reported when its Data is null or
                                    // empty.
                                    avDefenderProfileApplyResult.WorkResultDataAsJSONString = (string.IsNullOrEmpty(dummyEvent.Data)) ? dummyEvent.File : dummyEvent.Data;
                                }
                            } else if (workItem.UpdateServerWorkItem == true) {
                                SimEpagEvent dummyEvent = new SimEpagEvent(avDefenderPolicyEvenFile.EventMessage, logger.Log, true);
                                if (dummyEvent.SubType == 3 && workItem.PolicyRunInterval == 0) {
                                    if (dummyEvent.Description.Equals("1")) {
                                        avDefenderProfileApplyResult.ServerWorkRequestSucceeded = true;
                                        avDefenderProfileApplyResult.WorkResultError = string.Empty;
                                        if (logger.IsInfoEnabled) {
                                            logger.Info("Policy run stopped/succeeded description was found in vent. Setting ServerWorkRequestSucceeded value to true");
                                        }
                                    }
                                    avDefenderProfileApplyResult.WorkResultDescription = dummyEvent.Description;
                                    avDefenderProfileApplyResult.WorkResultDataAsJSONString = (string.IsNullOrEmpty(dummyEvent.Data)) ? dummyEvent.File : dummyEvent.Data;
                                }
                            }
                        }
                    } else {
                        String errorMsg = " *** ERROR *** AVDefender events directory does not exist.";
                        avDefenderProfileApplyResult.WorkResultError = errorMsg;
                        if (logger.IsErrorEnabled) {
                            logger.ErrorFormat(errorMsg);
                        }
                    }

                    if (logger.IsInfoEnabled) {
                        logger.Info("************************");
                        logger.Info("Finished appling policy");
                        logger.Info("************************");
                    }
                    return avDefenderProfileApplyResult;
                } catch (Exception ex) {
                    logger.ErrorFormat(" *** ERROR *** Failed to add policy and check if it was applied. ( AVDefenderUtil class. ). Error: {0}", ex.StackTrace);
                }
                return null;
            }
        }

        /// <summary>
        /// Polls for the newest file matching the filter whose TimeInTicks is later than startTime
        /// and returns it, or null on timeout or error. The FileSystemWatcher only cuts a 5-second
        /// wait short when a matching file is created or written. The directory is still scanned on
        /// every pass, so a file the watcher misses is found at the next check. Trace with a
        /// timeout of 60000: the counter runs 5000, 10000 up to 60000, giving 12 passes of at most
        /// 5 seconds. A timeout below 5000 gives no pass at all, and the method returns null at
        /// once.
        /// </summary>
        private AVDefenderEvent MonitorIfEventFileGotCreated(DateTime startTime, long policyApplyTimeOut, String policyNameFilter, AVDefenderServerLogger logger) {
            try {
                // The using block disposes the watcher on every return path, including the early
                // return of a found file.
                using (FileSystemWatcher watcher = new FileSystemWatcher(AVDefenderIOUtil.Instance.AVDefenderEventsDirectory())) {

                    Int32 monitorIntervalBetweenChecks = 5000;
                    Int32 longestMonitorInterval = monitorIntervalBetweenChecks;
                    bool fileWatherFoundFile = false;

                    watcher.Filter = policyNameFilter;

                    ManualResetEvent eventWaitHandle = new ManualResetEvent(false);
                    watcher.NotifyFilter = NotifyFilters.LastWrite;
                    watcher.Changed += new FileSystemEventHandler((object source, FileSystemEventArgs e) => {
                        eventWaitHandle.Set();
                    });
                    watcher.Created += new FileSystemEventHandler((Object source, FileSystemEventArgs e) => {
                        eventWaitHandle.Set();
                    });

                    // Start watching events.
                    watcher.EnableRaisingEvents = true;

                    // Wait for event file to be created and stop when time out takes us.
                    while (longestMonitorInterval <= policyApplyTimeOut) {
                        fileWatherFoundFile = eventWaitHandle.WaitOne(monitorIntervalBetweenChecks);
                        // A signal is taken back once seen, so a file the scan below does not
                        // accept yet leaves the next pass its 5 second pause.
                        if (fileWatherFoundFile) {
                            eventWaitHandle.Reset();
                        }

                        AVDefenderEvent avDefenderPolicyEvenFile = AVDefenderServiceUtil.Instance.GeTheNewestEventFile(policyNameFilter, logger.Log);

                        // TimeInTicks must be a non-empty number greater than the start time; a
                        // value Convert.ToInt64 cannot parse throws, and the catch below then
                        // returns null.
                        if (avDefenderPolicyEvenFile != null && !String.IsNullOrEmpty(avDefenderPolicyEvenFile.TimeInTicks) && Convert.ToInt64(avDefenderPolicyEvenFile.TimeInTicks) > startTime.Ticks) {
                            if (logger.IsInfoEnabled) {
                                TimeSpan waitTime = DateTime.Now - startTime;
                                logger.InfoFormat("Found event file. Waited Interval: {0}  Apply Timeout: {1}. File was found by file watcher: {2}",
                                                   Math.Round(waitTime.TotalMilliseconds).ToString(),
                                                   policyApplyTimeOut.ToString(),
                                                   fileWatherFoundFile.ToString());
                            }
                            return avDefenderPolicyEvenFile;
                        }
                        // The counter counts pass budgets of 5000, not measured time, so an early
                        // wake from the watcher still uses up one pass.
                        longestMonitorInterval += monitorIntervalBetweenChecks;
                    }
                }
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Event file was not found. Filter: {0} Waited Interval: {1}  Apply Timeout: {2},",
                                        policyNameFilter.ToString(),
                                        policyApplyTimeOut.ToString(),
                                        policyApplyTimeOut.ToString()
                                      );
                }
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Event file was not found. Filter: {0}. Error: {1}", policyNameFilter.ToString(), ex.StackTrace.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Asks AvDefender for the applied policy matching the work item's match string. The result
        /// is marked succeeded only when a non-empty string comes back, and that string becomes the
        /// result data.
        /// </summary>
        public ServerWorkResult GetAppliedPolicy(AVDefenderRequestWorkItem workItem, AVDefenderServerLogger logger) {
            lock (_communicationLock) {
                try {
                    ServerWorkResult result = new ServerWorkResult();
                    result.ServerWorkRequestSucceeded = false;
                    result.WorkResultError = " *** ERROR *** Failed to get applied policy.";
                    // To make sure that COM Threads are started.
                    WaitForEpegEventListenersInitialization(logger);
                    string policyResult = AvDefender.Instance.GetAppliedPolicy(workItem.StringToBeMachedInBitdefenderEvent);

                    if (!string.IsNullOrEmpty(policyResult)) {
                        result.ServerWorkRequestSucceeded = true;
                        result.WorkResultError = string.Empty;
                        result.WorkResultDataAsJSONString = policyResult;
                    }
                    return result;
                } catch (Exception ex) {
                    if (logger.IsErrorEnabled) {
                        logger.ErrorFormat(" *** ERROR *** Failed in (GetAppliedPolicy(AVDefenderRequestWorkItem avDefenderRequestWorkItem, AVDefenderServerLogger logger)) method call. Error: {0}", ex.Message);
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Sets the server address from workItem.JsonString and reads it back. The result is
        /// successful only when the value read back equals the one sent exactly, ordinal and
        /// case-sensitive.
        /// </summary>
        public ServerWorkResult SetServerAddress(AVDefenderRequestWorkItem workItem, AVDefenderServerLogger logger) {
            try {
                ServerWorkResult result = new ServerWorkResult();
                result.ServerWorkRequestSucceeded = false;
                result.WorkResultError = " *** ERROR *** Failed to set server address.";

                // To make sure that COM Threads are started.
                WaitForEpegEventListenersInitialization(logger);
                AvDefender.Instance.SetServerAddress(workItem.JsonString);
                string serverAddress = AvDefender.Instance.GetServerAddress();
                if (workItem.JsonString == serverAddress) {
                    result.ServerWorkRequestSucceeded = true;
                    result.WorkResultError = string.Empty;
                    result.WorkResultDataAsJSONString = serverAddress;
                }
                return result;
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Failed in (SetServerAddress(AVDefenderRequestWorkItem workItem, AVDefenderServerLogger logger)) method call. Error: {0}", ex.Message);
                }
            }
            return null;
        }
        /// <summary>
        /// Unlike SetServerAddress, success here only means no exception was thrown; a null or
        /// empty address is still returned as succeeded.
        /// </summary>
        public ServerWorkResult GetServerAddress(AVDefenderServerLogger logger) {
            try {
                ServerWorkResult result = new ServerWorkResult();
                result.ServerWorkRequestSucceeded = false;
                result.WorkResultError = " *** ERROR *** Failed to get server address.";

                WaitForEpegEventListenersInitialization(logger);
                string serverAddress = AvDefender.Instance.GetServerAddress();
                result.ServerWorkRequestSucceeded = true;
                result.WorkResultError = string.Empty;
                result.WorkResultDataAsJSONString = serverAddress;
                return result;
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Failed in (GetServerAddress(AVDefenderRequestWorkItem workItem, AVDefenderServerLogger logger)) method call. Error: {0}", ex.Message);
                }
            }
            return null;
        }
        /// <summary>
        /// Removes the listed events from &lt;events directory&gt;/&lt;fileName&gt;.xml and returns
        /// what DeleteRecords reports. It returns false when the file does not exist or anything
        /// throws.
        /// </summary>
        public bool DeleteSubmitttedEvents(String[] listOfSubmittedQuarantineEvents, String fileName, AVDefenderServerLogger logger) {
            try {
                string avDirectory = AVDefenderIOUtil.Instance.AVDefenderEventsDirectory();
                // The caller passes the name without extension; for fileName Q the file read is
                // Q.xml in the events directory.
                string avQuarantineEventsFilename = fileName + ".xml";
                string avQuarantineEventsFullFileName = Path.Combine(avDirectory, avQuarantineEventsFilename);
                bool recordsRemoved = false;
                if (File.Exists(avQuarantineEventsFullFileName)) {
                    recordsRemoved = AVDefenderIOUtil.Instance.DeleteRecords(avQuarantineEventsFullFileName, listOfSubmittedQuarantineEvents, logger.Log);
                } else {
                    if (logger.IsErrorEnabled) {
                        logger.ErrorFormat(" *** NOTE *** Failed to remove submittted events from file because events file did not exist. Events Type: {0}", avQuarantineEventsFullFileName);
                    }
                }
                return recordsRemoved;
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Failed to remove submittted events from file for type: {0}. Error: {1}", fileName, ex.Message);
                }
                Console.WriteLine("Error " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Polls IsEpegEventListenersInitialized up to 20 times, sleeping 5 seconds after each
        /// failed check. It logs the final state and returns normally either way, so callers go on
        /// even when the listeners never came up.
        /// </summary>
        public void WaitForEpegEventListenersInitialization(AVDefenderServerLogger logger) {
            try {
                // Wait up to 100 seconds for connection to AV Defender EPEG events listener.
                for (Int32 i = 0; i < 20; i++) {
                    if (AvDefender.Instance.IsEpegEventListenersInitialized()) {
                        break;
                    }
                    if (logger.IsErrorEnabled) {
                        logger.Error("Not connected to AV Defender COM Interface. Will wait for connection.");
                    }
                    Thread.Sleep(5000);
                    // The first five failed checks only sleep. From the sixth, after about 30
                    // seconds of sleeping, each failed pass also asks AvDefender to revalidate its
                    // COM connection.
                    if (i >= 5) {
                        AvDefender.Instance.ValidateBitDefenderComConnection();
                    }
                }

                if (AvDefender.Instance.IsEpegEventListenersInitialized()) {
                    if (logger.IsInfoEnabled) {
                        logger.Info("Successfully connected to AV Defender COM Interface.");
                    }
                } else {
                    if (logger.IsErrorEnabled) {
                        logger.Error(" *** ERROR *** Did not successfully connected to AV Defender COM Interface.");
                    }
                }
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat(" *** ERROR *** Failed to check if connected to AV Defender COM Interface. Error: {0}", ex.Message);
                }
            }
            return;
        }
        /// <summary>
        /// Per-instance lock object. Since Instance hands out one shared object, it serializes the
        /// three locking methods across all callers of that object.
        /// </summary>
        private readonly Object _communicationLock = new Object();

        private AVDefenderUtil() {
        }
    }
}
