using System;
using System.Threading;
using log4net;
using dradaria.agent.AVDefenderUtil;
using EpagManagerLib;
using System.IO;
using System.Text;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
	/// <summary>
	/// Basic Data Structures and methods used to obtain the Bitdefender Server address through BitDefenderCom
	/// </summary>
	public partial class AvDefender
	{
        private AutoResetEvent _serverShutDownEvent = new AutoResetEvent(false);
	    private BitDefenderCom _bdCom;
		private bool _eventCatchingThreadStarted;
		private Thread _thread;
        private static AvDefender _obj = null;
        private static readonly AVDefenderServerLogger Logger = new AVDefenderServerLogger(LogManager.GetLogger(typeof(EventsServerMaint)));
        private bool isManaged;

        /// <summary>
        /// Private Constructor
        /// </summary>
        private AvDefender()
        {
        }

        /// <summary>
        /// Get the singleton
        /// </summary>
        public static AvDefender Instance
        {
            get
            {
                // Creation is not locked, so two threads reading Instance at the same moment for
                // the first time can each build a separate object. Only the one stored last is
                // kept.
                return _obj ?? (_obj = new AvDefender());
            }
        }

        public bool IsManaged
        {
            get
            {
                return isManaged;
            }

            set
            {
                isManaged = value;
            }
        }

        /// <summary>
        /// Start a thread to catch Bitdefender events
        /// </summary>
        public void StartBitdefenderEventsThread()
        {
            try
            {
                if (!_eventCatchingThreadStarted)
                {
                    // The flag is set only after the thread starts, so a second caller can pass
                    // this check before the flag is set. If the constructor or Start throws, the
                    // flag stays false and a later call can try again.
                    _bdCom = new BitDefenderCom(false);
                    _thread = new Thread(Work) {Name = @"BitDefenderCOM"};
                    _thread.Start();
                    _eventCatchingThreadStarted = true;
                }
                else if (Logger != null && Logger.IsInfoEnabled)
                {
                    Logger.Info(" *** NOTE Bitdefender event catcher thread is alreay running.");
                }
            }
            catch (Exception e)
            {
                if (Logger != null && Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** FAILED *** To start thread for catching BitDefender events. Error: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Start a thread to catch AVDUS events
        /// </summary>
        public void StartAvdusEventsThread()
        {
            try
            {
                if (!_eventCatchingThreadStarted)
                {
                    // This creates the COM wrapper in AVDUS mode, which sets the application id to
                    // "1" in place of "11". Only one of the two start methods takes effect per
                    // instance, because both check the same started flag.
                    _bdCom = new BitDefenderCom(true);
                    _thread = new Thread(Work) { Name = @"BitDefenderCOM" };
                    _thread.Start();
                    _eventCatchingThreadStarted = true;
                }
                else if (Logger != null && Logger.IsInfoEnabled)
                {
                    Logger.Info(" *** NOTE Bitdefender event catcher thread is alreay running.");
                }
            }
            catch (Exception e)
            {
                if (Logger != null && Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** FAILED *** To start thread for catching BitDefender events. Error: {0}", e.Message);
                }
            }
        }
	
		/// <summary>
		/// Stop the thread to catch Bitdefender events
		/// </summary>
		public void StopBitdefenderEventsThread()
		{
			try
			{
                if (Logger.IsInfoEnabled)
                {
				    Logger.Info("BitDefenderEventCatcher shutdown called.");
                }
				// The started flag is cleared so either start method can run again later.
				_bdCom = null;
				_eventCatchingThreadStarted = false;
				// Throws NullReferenceException if no start method has run. The catch below then
				// clears the thread field and logs the error.
				_thread.Abort();
			}
			catch (Exception e)
			{
				_thread = null;
				if (Logger != null && Logger.IsErrorEnabled)
				{
					Logger.ErrorFormat(" *** ERROR *** Failed to stop Bitdefender event catcher thread. Error: {0}", e.Message);
				}
			}
		}

        /// <summary>
        /// Handle for the thread or process that is writing out the events.
        /// Externally we need to be able to able to set the handle and wait for the thread to end.
        /// </summary>
        public AutoResetEvent ServerShutDownEvent
        {
            get { return _serverShutDownEvent; }  
            set { _serverShutDownEvent = value; }
        }

        /// <summary>
        /// Set Bitdefender server address
        /// </summary>
        /// <param name="serverAddress">Bitdefender server address</param>
        public void SetServerAddress(string serverAddress)
        {
            // Every forwarding method below needs both the wrapper and the started flag. Before a
            // start these calls do nothing, and the getters return null.
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                _bdCom.SetServerAddress(serverAddress);
            }
        }

        /// <summary>
        /// Get Bitdefender server address
        /// </summary>
        /// <returns>Bitdefender server address</returns>
        public string GetServerAddress()
        {
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                return _bdCom.GetServerAddress();
            }
            return null;
        }

        /// <summary>
        /// Raise an event for Bitdefender product status
        /// </summary>
        public void RaiseEventForProductStatus()
        {
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                _bdCom.RaiseEventForProductStatus();
            }
        }

        /// <summary>
        /// Raise an event for Bitdefender full quarantine list
        /// </summary>
        public void RaiseEventForFullQuarantineList()
        {
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                _bdCom.RaiseEventForFullQuarantineList();
            }
        }
		
		/// <summary>
		/// Add a policy 
		/// </summary>
		/// <param name="bsFile">file path and name</param>
		/// <param name="runInterval">time in mins when the policy should be applied</param>
		public void AddPolicy(string bsFile, uint runInterval)
		{
		    if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                _bdCom.AddPolicy(bsFile, runInterval);
		    }
		}

        /// <summary>
        /// Delete all policy 
        /// </summary>
        public void DeleteAllPolicies()
        {
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                _bdCom.DeleteAllPolicies();
            }
        }	
		/// <summary>
		/// Copy policy to certain folder
		/// return as string
		/// </summary>
		/// <param name="policyName"> policy name </param>
		public string GetAppliedPolicy(string policyName)
		{
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                return _bdCom.GetAppliedPolicy(policyName);
            }
            return null;
		}
		
		/// <summary>
        /// Check the Epeg event listeners are initialized or not  
        /// Added to make sure caller can check status before proceeding ahead
        /// </summary>
        /// <returns> true(event listeners initialized) /false(event listeners failed to connect) </returns>
		public bool IsEpegEventListenersInitialized()
		{
		    // Returns false when no start method has been called or after a stop.
		    return (_bdCom != null) && _bdCom.EpegEventListenersInitialized;
		}
 
        /// <summary>
        /// Check status of connection with Bitdefender Engine (EpegManager).
        /// If the connection does not exit we will want to initiate a new one.
        /// </summary>
        public void ValidateBitDefenderComConnection()
        {
            if ((_bdCom != null) && (_eventCatchingThreadStarted))
            {
                _bdCom.ValidateConnection();
            }
        }

        #region Worker methods

        /// <summary>
        /// Thread function to work with Bitdefender COM object
        /// </summary>
        private void Work()
		{
			while (true)
			{
				try
				{
					// InitConnection catches every exception itself, so the retry loop below only
					// repeats on a thread abort or on a failure outside that try block; a failed
					// COM connection ends the loop after one pass and leaves the engine objects
					// null until a later ValidateConnection call tries again.
					_bdCom.InitConnection();
				}
				catch(ThreadAbortException)
				{
					StopBitdefenderEventsThread();
					// ResetAbort cancels the abort, so the thread does not unwind at the end of
					// this catch block; execution then reaches the break and the thread returns
					// normally. The earlier StopBitdefenderEventsThread call clears _bdCom and
					// calls Abort on this same thread again from inside the handler.
					Thread.ResetAbort();
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.ErrorFormat(" *** ERROR *** BitDefenderEventsManager thread exception. Error: {0}", e.Message);
					}
					continue;
				}
				break;
			}
			// This message is logged after the connection attempt has returned, whether or not the
			// COM objects were created.
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("BitDefender Events Manager thread started.");
			}
		}

        #endregion Worker methods
        
        #region Nested Classe/·Data Structures

        /// <summary>
        /// BitDefender COM constructs
        /// </summary>
        private partial class BitDefenderCom
        {
            #region Private data
            private const string AvdusAppId = @"1";
            private const string TokenAuthenticationKey = @"<token-authentication-key>";
            private EpagManager _epag;
            private EpagTestManager _epagTest;
            private bool _epegEventListenersInitialized = false;
            public bool EpegEventListenersInitialized
            {
                get { return _epegEventListenersInitialized; }
            }
            private readonly object _submitEventLock = new Object();
            private string _epagTestToken = string.Empty;
            private readonly string _bsAppId = @"11";
            private static readonly AVDefenderServerLogger BdLogger = new AVDefenderServerLogger(LogManager.GetLogger(typeof(BitDefenderCom)));
            #endregion

            #region Constructor
            public BitDefenderCom(bool isAvdus)
            {
                if (isAvdus)
                {
                    // The application id is fixed at construction and passed to the policy calls,
                    // so AddPolicy, DeleteAllPolicies and GetAppliedPolicy reach the "1" or "11"
                    // application space.
                    _bsAppId = "1";
                }
            }

            #endregion

            #region Interface methods exposed to set the policies and also policies engine

            /// <summary>
            /// This function Initializes the BitDefender COM and creates COM objects
            /// </summary>
            public void InitConnection()
            {
                try
                {
                    _epag = new EpagManager();
                    _epagTest = new EpagTestManager();
                    AddEventListener();
                }
                catch (Exception e)
                {
                    if (BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to start thread for events catching. Error: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Check status of connection with Bitdefender Engine (EpegManager).
            /// If the connection does not exit we will want to initiate a new one.
            /// </summary>
            public void ValidateConnection()
            {
                // When either COM object is missing, this rebuilds the connection and returns
                // without running the test call below.
                if ((_epag == null) || (_epagTest == null))
                {
                    if (BdLogger.IsDebugEnabled)
                    {
                        BdLogger.Debug(" *** NOTE *** Not connected to AV Defender Engine. Currently, trying to reconnect. "
                                       + "It is possible that AV Defender is not installed. ");
                    }
                    InitConnection();
                    return;
                }
                // Note execution will never get here if the com objects are null
                // If they are null we excecute InitConnection
                // The following verifies the compenent is working
                try
                {
                    // The test call acts as a liveness probe. Any exception, including a
                    // disconnected COM server, recreates both objects and the listeners.
                    _epagTest.Test(_epagTestToken);
                }
                catch (Exception)
                {
                    InitConnection();
                }
            }

            /// <summary>
            /// Add new policy through BitDefender components
            /// </summary>
            /// <param name="bsFile">full path to policy file</param>
            /// <param name="runInterval">interval in minutes between policy runnings</param>
            public void AddPolicy(string bsFile, uint runInterval)
            {
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    // Policies are reloaded by forcing the reload event right after the add. If
                    // the add throws, no reload is sent.
                    _epagTest.AddPolicy(_epagTestToken, _bsAppId, bsFile, runInterval);
                    // A failure here is logged, but the policy added above stays registered.
                    _epagTest.ForceOnEvent(_epagTestToken, AVDefenderEventKeys.EPAG_RELOAD_POLICIES_KEY, AVDefenderEventKeys.EPAG_RELOAD_POLICIES_VALUE);
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to add policy. Error: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Deletes all the policies currently applied
            /// </summary>
            public void DeleteAllPolicies()
            {
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    _epagTest.DeleteAllPolicies(_epagTestToken, _bsAppId);
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to Delete All Policies. Error: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Set Bitdefender server address
            /// </summary>
            /// <param name="serverAddress">Bitdefender server address</param>
            public void SetServerAddress(string serverAddress)
            {
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    _epagTest.SetServerAddress(_epagTestToken, serverAddress);
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to set server address. Error: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Get Bitdefender server address
            /// </summary>
            /// <returns>Bitdefender server address</returns>
            public string GetServerAddress()
            {
                String serverAddress = String.Empty;
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    // On failure the method returns whatever the out parameter holds, which starts
                    // as String.Empty. It does not return null here; null comes only from the
                    // outer guard.
                    _epagTest.GetServerAddress(_epagTestToken, out serverAddress);
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to get server address. Error: {0}", e.Message);
                    }
                }
                return serverAddress;
            }

            /// <summary>
            /// Raise event for Bitdefender product status
            /// </summary>
            public void RaiseEventForProductStatus()
            {
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    // The before-connection event is forced ahead of the product status event, and
                    // both use the same token. If the first call throws, the second is skipped.
                    _epagTest.ForceOnEvent(_epagTestToken, AVDefenderEventKeys.EPAG_BEFORE_CONNECTION_KEY, AVDefenderEventKeys.EPAG_BEFORE_CONNECTION_VALUE);
                    _epagTest.ForceOnEvent(_epagTestToken, AVDefenderEventKeys.EPAG_PRODUCTSTATUS_KEY, AVDefenderEventKeys.EPAG_PRODUCTSTATUS_VALUE);
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to Raise Event For Product Status. Error: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Raise event for Bitdefender full quarantine list
            /// </summary>
            public void RaiseEventForFullQuarantineList()
            {
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    _epagTest.ForceOnEvent(_epagTestToken, AVDefenderEventKeys.EPAG_QUARFULLLIST_KEY, AVDefenderEventKeys.EPAG_QUARFULLLIST_VALUE);
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to Raise Event For Full Quarantine List. Error: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Get information about current policy from the temp folder
            /// </summary>
            /// <param name="policyName">Policy name</param>
            /// <returns>current policy</returns>
            public string GetAppliedPolicy(string policyName)
            {
                string policy;
                try
                {
                    // Check connection to the Bitdefender engine
                    ValidateConnection();

                    // Saving current loaded policy 
                    policy = string.Empty;
                    string tempFolder = AVDefenderIOUtil.Instance.AVDefenderAppliedPolicy();
                    // The engine copies its applied policies into subfolders of the temp folder.
                    // Only the files inside those subfolders are read below; files at the top
                    // level are ignored.
                    _epag.CopyPolicies(_epagTestToken, _bsAppId, tempFolder);
                    // Directory for loaded policy
                    DirectoryInfo tempDirectory = new DirectoryInfo(tempFolder);
                    // Find for directory
                    DirectoryInfo[] tempSubDirectories = tempDirectory.GetDirectories("*.*");
                    foreach (DirectoryInfo subDirectory in tempSubDirectories)
                    {
                        FileInfo[] tempFiles = subDirectory.GetFiles("*.*");
                        foreach (FileInfo tempFile in tempFiles)
                        {
                            // A file matches when its text contains policyName anywhere, so an
                            // empty name matches the first file read. If nothing matches, the
                            // folder is cleared and an empty string is returned.
                            policy = File.ReadAllText(tempFile.FullName, Encoding.UTF8);
                            if (policy.Contains(policyName))
                            {
                                // The folder is cleared before returning so the next copy starts
                                // from an empty folder.
                                ClearFolder(tempFolder);
                                return policy;
                            }
                        }
                    }
                    ClearFolder(tempFolder);
                    return string.Empty;
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to Copy Policy. Error: {0}", e.Message);
                    }
                }
                // Null here means an exception, while an empty string means no matching file was
                // found under the subfolders.
                return null;
            }
            #endregion

            #region Event handlers

            /// <summary>
            /// This handler discards its input and always sends back an empty string.
            /// </summary>
            private void processInfoFromEpagManager(UInt32 nType, string bsIn, out string pbsOut)
            {
                string.IsNullOrEmpty(bsIn);
                pbsOut = "";
            }

            private void processEventFromEpagManager(UInt32 nType, string bsData)
            {
                string.IsNullOrEmpty(bsData);
            }

            /// <summary>
            /// Processes events from BitDefender
            /// </summary>
            /// <param name="nType"></param>
            /// <param name="bsData"></param>
            void ProcessBitDefenderEventFromEpagTestManager(uint nType, string bsData)
            {
                // Engine events can arrive on COM threads at the same time. The lock makes work
                // item creation and queue submission happen one event at a time.
                lock (_submitEventLock)
                {
                    if (!String.IsNullOrEmpty(bsData))
                    {
                        AVDefenderEventsManager.WorkItem workItem = null;

                        // IsManaged is read when each event arrives, so changing it affects the
                        // next event and leaves items already queued alone.
                        if (AvDefender.Instance.IsManaged)
                        {
                           workItem = AVDefenderEventWriter.Instance.CreateWorkItem(bsData);   
                        }
                        else
                        {
                            workItem = AVDefenderEventWriter.Instance.CreateWorkItemNova(bsData); 
                        }
                        
                        // The writer may return null for data it cannot parse. Such events are
                        // dropped silently.
                        if (null != workItem)
                        {
                            AVDefenderEventsManager.Instance.SubmitWorkItemIntoProcessingQueue(workItem);
                        }
                    }
                }
            }

            /// <summary>
            /// Clears the folder from all files in it
            /// </summary>
            /// <param name="folderName">folder name</param>
            private void ClearFolder(string folderName)
            {
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(folderName);
                    foreach (FileInfo fi in dir.GetFiles())
                    {
                        fi.Delete();
                    }

                    foreach (DirectoryInfo dirInfo in dir.GetDirectories())
                    {
                        // Each subfolder is emptied first, because DirectoryInfo.Delete without
                        // the recursive flag fails on a folder that is not empty. Any failure
                        // stops the rest of the clearing, and only the error is logged.
                        ClearFolder(dirInfo.FullName);
                        dirInfo.Delete();
                    }
                }
                catch (Exception e)
                {
                    if (BdLogger != null && BdLogger.IsErrorEnabled)
                    {
                        BdLogger.ErrorFormat(" *** ERROR *** Failed to clear folder: {0}. Error: {1}", folderName, e.Message);
                    }
                }
            }

            #endregion
        }

	    #endregion Nested Class/Data Structures
    }
}
