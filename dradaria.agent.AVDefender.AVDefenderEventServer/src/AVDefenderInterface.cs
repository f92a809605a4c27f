/*
 * Wraps a COM event interface for an antivirus engine behind one lazily created object.
 * StartThreadForCatchingBitdefenderEvents creates the nested BitDefenderCOMInterface and runs Work
 * on a named thread, which opens the COM connection. Most public methods then forward requests for
 * product status, quarantine lists and policies to that nested object, and do nothing while it is
 * missing or before the thread has started. The nested class reconnects on demand before each COM
 * call and logs failures rather than throwing them. Events coming back from the test manager
 * become work items, which are queued on AVDefenderEventsManager under a lock.
 */
using dradaria.agent.AVDefenderUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;
using System.IO;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    public partial class AVDefenderInterface
    {
        /// <summary>
        /// Static, so one logger is shared by every instance; it is registered under the
        /// EventsServerMaint type, so its entries appear under that logger's name.
        /// </summary>
        private static AVDefenderServerLogger logger = new AVDefenderServerLogger(log4net.LogManager.GetLogger(typeof(EventsServerMaint)));
        /// <summary>
        /// Created only by StartThreadForCatchingBitdefenderEvents and set to null by
        /// StopThreadWhichCatchesBitdefenderEvents; the forwarding methods check it for null before
        /// using it.
        /// </summary>
        private BitDefenderCOMInterface bitDefenderEventCatcher; // For catching Product status and Full Quarantine List events
        private static AVDefenderInterface instance = null;
        private Object productStatusLock = new Object();
        /// <summary>
        /// Set once the thread has started and never cleared in this class, so a second start call
        /// only logs a note instead of starting another thread.
        /// </summary>
        private bool eventCatchingThreadStarted = false;
        private Thread thread;
        /// <summary>
        /// Created non-signalled; the ServerShutDownEvent property exposes it and also lets callers
        /// replace it.
        /// </summary>
        private AutoResetEvent serverShutDownEvent = new AutoResetEvent(false);

        // Constructor declared private to make sure user can not create an instance of this class.
        private AVDefenderInterface()
        {
        }

        public void StartThreadForCatchingBitdefenderEvents()
        {
            try
            {
                if (!eventCatchingThreadStarted)
                {
                    // The wrapper is assigned before the thread starts, so Work always finds it
                    // non-null when it begins.
                    this.bitDefenderEventCatcher = new BitDefenderCOMInterface();

                    this.thread = new Thread(new ThreadStart(Work));
                    this.thread.Name = "BitDefenderCOMInterface";
                    this.thread.Start();

                    // The flag is set only after Start returns, so if construction or Start
                    // throws, the catch logs the error, the flag stays false and a later call can
                    // try again.
                    this.eventCatchingThreadStarted = true;
                }
                else if (logger != null && logger.IsInfoEnabled)
                {
                    logger.Info(" *** NOTE Bitdefender event catcher thread is alreay running.");
                }

            }
            catch (System.Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** FAILED *** To start thread for catching BitDefender events. Error: {0}", e.Message);
                }
            }
        }
        /// <summary>
        /// Built lazily on first read and reused afterwards; because the constructor is private,
        /// this property is the only way to get the object.
        /// </summary>
        public static AVDefenderInterface Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AVDefenderInterface();
                }
                return instance;
            }
        }

       
        #region Methods which work on separate thread
        /// <summary>
        /// This is the function which working on thread to receive events from AVDefender.
        /// </summary>
        public void Work()
        {
         
            // A non-abort exception is logged and the loop retries through continue, while success
            // reaches break. On ThreadAbortException the stop method runs, and ResetAbort cancels
            // the abort so execution falls through to break. After the loop the method logs once
            // and returns, so the thread's own work ends once the connection attempt is done.
            while (true)
            {
                try
                {
                    // Initialize connection
                    this.bitDefenderEventCatcher.InitConnectionToBitDefenderCOMInterface();

                }
                catch (ThreadAbortException)
                {
                    // If Thread Abort called.
                    this.StopThreadWhichCatchesBitdefenderEvents();
                    // Without ResetAbort the abort would be raised again at the end of this catch
                    // block, and the log line after the loop would never run.
                    Thread.ResetAbort();
                }
                catch (System.Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** BitDefenderEventsManager thread exception. Error: {0}", e.Message);
                    }
                    continue;
                }
                break;
            }
            if (logger.IsInfoEnabled)
            {
                logger.Info("BitDefender Events Manager thread started.");
            }
        }

        /// <summary>
        /// Function to stop BitDefender event catching thread.
        /// </summary>
        public void StopThreadWhichCatchesBitdefenderEvents()
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("BitDefenderEventCatcher shutdown called.");
                }
                // Clearing the reference turns the guarded forwarding methods into no-ops from
                // here on, because they check it for null.
                this.bitDefenderEventCatcher = null;
                // If Abort throws, the catch clears the thread reference and logs the error
                // instead of passing it on.
                thread.Abort();

            }
            catch (System.Exception e)
            {
                thread = null;
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to stop Bitdefender event catcher thread. Error: {0}", e.Message);
                }
            }
        }
        #endregion
        #region Property for Service shut down event
        public System.Threading.AutoResetEvent ServerShutDownEvent
        {
            get
            {
                return serverShutDownEvent;
            }
            set {
                serverShutDownEvent = value;
            }
        }
        #endregion

        public void RaiseEventForProductStatus()
        {
            // Same guard as the other forwarders: nothing happens until the thread has started, or
            // after the wrapper has been cleared.
            if (bitDefenderEventCatcher != null && eventCatchingThreadStarted == true)
            {
                bitDefenderEventCatcher.RaiseEventForProductStatus();
            }
        }

        public void RaiseEventForFullQuarantineList()
        {
            if (bitDefenderEventCatcher != null && eventCatchingThreadStarted == true)
            {
                bitDefenderEventCatcher.RaiseEventForFullQuarantineList();
            }
        }

        public void AddPolicy(string bsFile, UInt32 runInterval)
        {
            if (bitDefenderEventCatcher != null && eventCatchingThreadStarted == true)
            {
                bitDefenderEventCatcher.AddPolicy( bsFile, runInterval);
            }
        }

        public void DeleteAllPolicies()
        {
            if (bitDefenderEventCatcher != null && eventCatchingThreadStarted == true)
            {
                bitDefenderEventCatcher.DeleteAllPolicies();
            }
        }

        /// <summary>
        /// Reads the wrapper without the guard used by the other members, so it must be called only
        /// after StartThreadForCatchingBitdefenderEvents and before the stop method.
        /// </summary>
        public bool CheckIfEpegEventListenersInitialized()
        {
            return bitDefenderEventCatcher.EpegEventListenersInitialized;
        }

        /// <summary>
        /// Returns null both when the guard fails and when the nested call fails, but an empty list
        /// when no policy files are found, so callers must tell null apart from empty.
        /// </summary>
        public ArrayList GetAppliedPolices()
        {
            if (bitDefenderEventCatcher != null && eventCatchingThreadStarted == true)
            {
                return bitDefenderEventCatcher.GetAppliedPolices();
            }
            return null;
        }

        public void ValidateConnectionToBitDefenderCOMInterface()
        {
            if (bitDefenderEventCatcher != null && eventCatchingThreadStarted == true)
            {
                bitDefenderEventCatcher.ValidateConnectionToBitDefenderCOMInterface();
            }
        }

        private partial class BitDefenderCOMInterface
        {
            // This is the reference to BitDefender COM interface.
            private EpagManagerLib.EpagManager m_epagManager;
            private EpagManagerLib.EpagTestManager m_epagTestManager;
            private static AVDefenderServerLogger Logger = new AVDefenderServerLogger(log4net.LogManager.GetLogger(typeof(AVDefenderInterface.BitDefenderCOMInterface)));
            private string m_epagTestManagerToken = string.Empty;
            /// <summary>
            /// The same id is passed to every AddPolicy, DeleteAllPolicies and CopyPolicies call
            /// below.
            /// </summary>
            private string bsAppId = "11";
            private string tokenAuthenticationKey = "<auth-token-key>";
            /// <summary>
            /// Serializes the test-manager event callbacks so that work items are built and
            /// submitted one at a time.
            /// </summary>
            private Object submitEventLock = new Object();
            /// <summary>
            /// Starts false and is reached only through EpegEventListenersInitialized, which
            /// CheckIfEpegEventListenersInitialized reads.
            /// </summary>
            private bool m_epegEventListenersInitialized = false;

            public BitDefenderCOMInterface()
            {

            }

            /// <summary>
            /// Creates both COM objects, then calls AddEventListener. Any exception is logged and
            /// swallowed. If a creation fails, a reference stays null and
            /// ValidateConnectionToBitDefenderCOMInterface retries on the next call. If
            /// AddEventListener fails, both references are already set, so no retry happens.
            /// </summary>
            public void InitConnectionToBitDefenderCOMInterface()
            {
                try
                {
                    // Get a reference to the Epag Manager

                    m_epagManager = new EpagManagerLib.EpagManagerClass();

                    // Get a reference to the Epag Test Manager
                    m_epagTestManager = new EpagManagerLib.EpagTestManagerClass();

                    AddEventListener();
                }

                catch (System.Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to start thread for events catching. Error: {0}", e.Message);
                    }
                }
            }
            /// <summary>
            /// Make sure there is a connection to BitDefender COM object before invoking COM object's method.
            /// </summary>
            public void ValidateConnectionToBitDefenderCOMInterface()
            {
                // A missing reference of either kind triggers a full reconnect. The reconnect
                // swallows its own errors, so a reference can still be null afterwards; the next
                // COM call in the caller then throws, and the caller's catch logs it.
                if (m_epagManager == null || m_epagTestManager == null)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(" *** NOTE *** Not connected to AV Defender Engine. Currently, trying to reconnect. It is possible that AV Defender is not installed. ");
                    }
                    InitConnectionToBitDefenderCOMInterface();
                }
            }
           

            public void AddPolicy(string bsFile, UInt32 runInterval)
            {
                try
                {
                    ValidateConnectionToBitDefenderCOMInterface();
                    // The reload-policies event is forced only after AddPolicy returns without
                    // throwing; if AddPolicy throws, the catch skips the reload.
                    m_epagTestManager.AddPolicy(m_epagTestManagerToken, bsAppId, bsFile, runInterval);
                    m_epagTestManager.ForceOnEvent(m_epagTestManagerToken, AVDefenderEventKeys.EPAG_RELOAD_POLICIES_KEY, AVDefenderEventKeys.EPAG_RELOAD_POLICIES_VALUE);
                }
                catch (System.Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to add policy. Error: {0}", e.Message);
                    }
                }
            }

            public void DeleteAllPolicies()
            {
                try
                {
                    ValidateConnectionToBitDefenderCOMInterface();
                    // Unlike AddPolicy, no reload event is forced after deleting.
                    m_epagTestManager.DeleteAllPolicies(m_epagTestManagerToken, bsAppId);
                }
                catch (System.Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to Delete All Policies. Error: {0}", e.Message);
                    }
                }
            }

            public void RaiseEventForProductStatus()
            {
                try
                {
                    ValidateConnectionToBitDefenderCOMInterface();
                    // The before-connection event is forced ahead of the product-status event; if
                    // the first call throws, the second one is skipped.
                    m_epagTestManager.ForceOnEvent(m_epagTestManagerToken, AVDefenderEventKeys.EPAG_BEFORE_CONNECTION_KEY, AVDefenderEventKeys.EPAG_BEFORE_CONNECTION_VALUE);
                    m_epagTestManager.ForceOnEvent(m_epagTestManagerToken, AVDefenderEventKeys.EPAG_PRODUCTSTATUS_KEY, AVDefenderEventKeys.EPAG_PRODUCTSTATUS_VALUE);
                }
                catch (System.Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to Raise Event For Product Status. Error: {0}", e.Message);
                    }
                }
            }

            public void RaiseEventForFullQuarantineList()
            {
                try
                {
                    ValidateConnectionToBitDefenderCOMInterface();
                    m_epagTestManager.ForceOnEvent(m_epagTestManagerToken, AVDefenderEventKeys.EPAG_QUARFULLLIST_KEY, AVDefenderEventKeys.EPAG_QUARFULLLIST_VALUE);
                }
                catch (System.Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to Raise Event For Full Quarantine List. Error: {0}", e.Message);
                    }
                }
            }

            public ArrayList GetAppliedPolices()
            {
                ArrayList appliedPolicies = new ArrayList();
                try
                {
                    ValidateConnectionToBitDefenderCOMInterface();
                    String bsPath = AVDefenderIOUtil.Instance.AVDefenderPoliciesDirectory();
                    // The result is built from the files this call copies into the policies
                    // directory from AVDefenderIOUtil, not from a value the COM call returns.
                    m_epagManager.CopyPolicies(m_epagTestManagerToken, bsAppId, bsPath);
                    DirectoryInfo dir = new DirectoryInfo(bsPath);
                    // Only the immediate subdirectories of bsPath are scanned, and only the files
                    // directly inside each one. For example, two subfolders holding one file each
                    // give a list of two strings, each the full text of one file.
                    DirectoryInfo[] dirs = dir.GetDirectories("*.*");
                    foreach (DirectoryInfo dr in dirs)
                    {
                        FileInfo[] Files = dr.GetFiles("*.*");
                        foreach (FileInfo file in Files)
                        {
                            // Each file is read whole as text and appended in enumeration order; a
                            // read failure ends the scan, and the method returns null instead of a
                            // partial list.
                            StreamReader sr = new StreamReader(file.FullName);
                            String polData = sr.ReadToEnd();
                            sr.Close();
                            appliedPolicies.Add(polData);
                        }
                    }
                    return appliedPolicies;
                }
                catch (System.Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to Copy Policy. Error: {0}", e.Message);
                    }
                }
                return null;
            }
            /// <summary>
            /// Create an event listener interface to listen for events
            /// They will be raised from the various components of ePag
            /// </summary>
            public void processInfoFromEpagManager(uint nType, string bsIn, out string pbsOut)
            {
                System.String strEvent = System.String.IsNullOrEmpty(bsIn) ? "Unknown Event" : bsIn;

                // The output string is always empty, whatever nType and bsIn are.
                pbsOut = "";
            }

            public void processEventFromEpagManager(uint nType, System.String bsData)
            {
                System.String strEvent = System.String.IsNullOrEmpty(bsData) ? "Unknown Event" : bsData;
            }

            public void processBitDefenderEventFromEpagTestManager(uint nType, System.String bsData)
            {
                lock (submitEventLock)
                {
                    // Null or empty payloads are dropped; otherwise AVDefenderEventWriter builds a
                    // work item, and a null result is dropped too, so only items that were built
                    // reach the processing queue.
                    if (!string.IsNullOrEmpty(bsData))
                    {
                        AVDefenderEventsManager.WorkItem workItem = AVDefenderEventWriter.Instance.CreateWorkItem(bsData);
                        if (workItem != null)
                        {
                            AVDefenderEventsManager.Instance.SubmitWorkItemIntoProcessingQueue(workItem);
                        }
                    }
                }
            }

            public bool EpegEventListenersInitialized
            {
                get
                {
                    return m_epegEventListenersInitialized;
                }
                set
                {
                    m_epegEventListenersInitialized = value;
                }
            }
        }
    }
}
