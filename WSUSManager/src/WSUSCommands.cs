namespace WSUSManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using log4net;
    using dradaria.agent.framework;
    using dradaria.agent.framework.AssetDiscovery;
    using dradaria.agent.framework.rpc;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    
#if false // an earlier copy of ICommandFactory<T>; the one in ICommandFactory.cs is built
    /// <summary>
    /// Commands are submitted through a factory so the queue can create the command when it needs
    /// it.
    /// </summary>
    public interface ICommandFactory<T> where T: WsusCommand
    {
        T CreateCommand();
    }
#endif

        /// <summary>
        /// a command is basicaly an asynchronous proceedure executed in either a single command or a thread pool
        /// </summary>
    public abstract class WsusCommand: SemiSynchCommand, IComparable<WsusCommand>
    {
        #region Members
        protected T_Config m_Config = null;
        protected DateTime m_TimeToExecute;
        #endregion
        
        #region AbstractMethods

        /// <summary>
        /// Has to be implemented by any command. it must return 0,-1 or 1 to indicate its priority in the reversed order of command execution
        /// </summary>
        /// <param name="cmd"> the command to be compared with the current</param>
        public abstract int CompareTo(WsusCommand cmd);
        #endregion

        #region Constructor

        protected WsusCommand(T_Config config, String CommandName, int timeout): base(CommandName, timeout)
        {
            // A new command is due at once; subclasses push this time later to reschedule.
            m_TimeToExecute = m_CreationTime;
            m_Config = config;
        }
        #endregion

        #region Properties

        public T_Config TConfig 
        {
            get { return this.m_Config; }
        }
        /// <summary>
        /// The time the command is to execute. by default its the creation time of the command
        /// </summary>
        public DateTime ScheduledExecutionTime
        {
            get { return m_TimeToExecute; }
        }
        #endregion
        /// <summary>
        /// fired before the execution to check if the command can run
        /// </summary>
        public virtual bool CanRun()
        {
            //check that the next run time has lapsed
            return m_TimeToExecute <= DateTime.Now;
        }
            /// <summary>
            /// submits the data. a command that uses this must implement cleanup submission success/no success
            /// </summary>
        public virtual bool SubmitAssetData(T_CimData[] cimData, String SubmissionType)
        {
            bool retVal = false;
            try
            {
                T_AssetData assetData = CimHelper.CreateLocalAssetData(cimData, null);
                T_AssetData[] assetDataArray = new T_AssetData[1] { assetData };

                int intCycle = -1;
                int intLocation = 0;
                bool IsSubmitTaskSuccess = false;

                int[] IDs = ServerProxy.Instance.submitAssetDiscoTask(assetDataArray, intLocation, intCycle, true, String.Empty, true, Keys.SCHEDULER_INTERVAL_BASED, out IsSubmitTaskSuccess);
                // Reports failure whenever the call fails or returns any IDs at all; only an empty
                // or null ID array counts as success.
                if (!IsSubmitTaskSuccess || null != IDs && IDs.Length > 0)
                {
                    WsusCommandsManager.Logger.WarnFormat("{0} returned invalid IDs OR DataSubmission Failed.", SubmissionType);
                    retVal = false;
                }
                else
                {
                    WsusCommandsManager.Logger.InfoFormat("{0}: submitted.", SubmissionType);
                    retVal = true;
                }

            }
            catch (Exception e)
            {
                WsusCommandsManager.Logger.ErrorFormat("{0} failed. Exception : {1}", SubmissionType, e.ToString());
                retVal = false;
            }
            return retVal;

        }
    }

    /// <summary>
    /// abstract class where the actual discovery should be implemented
    /// </summary>
    abstract class WsusAssetDiscoCommand: WsusCommand, IAssetCollector
    {
        private AssetDiscoFactory.AssetCollectorType _CollectorType;
        protected T_CimData[] _lastDiscovery = null;

        protected abstract bool DoAssetDiscovery(out T_CimData[] cimData, out string errorMessage);
        #region Constructor
        protected WsusAssetDiscoCommand(AssetDiscoFactory.AssetCollectorType aType, String cmdName, int timeout)
            : base(null, cmdName, timeout)
        {
            _CollectorType = aType;
        }
        #endregion
        #region IAssetCollector

        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get { return _CollectorType; }
        }

        /// <summary>
        /// Hands the last result to a single reader and clears it, so a second call returns a
        /// holder of null until the next successful run.
        /// </summary>
        public T_CimHolder GetAssetDiscoData()
        {
            return new T_CimHolder(Interlocked.Exchange(ref _lastDiscovery, null));
        }
        #endregion

        protected override bool Execute(out string errorMessage)
        {
            T_CimData[] cimData = null;
            bool retVal = DoAssetDiscovery(out cimData, out errorMessage);
            if ( retVal)
                System.Threading.Interlocked.Exchange(ref _lastDiscovery, cimData);
            return retVal;
        }

        protected string MakeString(System.Collections.Specialized.StringCollection sc)
        {
            string[] strArray = new string[sc.Count];

            sc.CopyTo(strArray, 0);

            return MakeString(strArray);
        }
        protected string MakeString(string[] strArray)
        {
            StringBuilder strBuilder = new StringBuilder();

            for (int i = 0; i < strArray.Length; i++)
            {
                strBuilder.Append(strArray[i]);

                if (i < strArray.Length - 1)//don't add comma after last element
                {
                    strBuilder.Append(',');
                }
            }

            return strBuilder.ToString();
        }
    }

    class PatchesNeededCommand : WsusAssetDiscoCommand
    {
        private static class WSUSPatchesNeeded
        {
            public const String TABLE_NAME = "wsus_server_patch_devicesneeding";

            /// <summary>
            /// THIS MUST MATCH WITH THE CFG REPO WSUS -->Patch Management -->Approved Patches -->TableUIConfig.xml
            /// AND KEY INDEXED TABLE REPO WSUS-->Patch Management-->Approved Patches-->WSUSKeyIndexedTables.xml
            /// </summary>
            public const String FIELD_GUID = "PatchGUID";
            public const String DEVICES = "DeviceGUIDs";
            /// <summary>
            /// THIS MUST MATCH WITH THE CFG REPO WSUS -->Patch Management -->Approved Patches -->TableUIConfig.xml
            /// AND KEY INDEXED TABLE REPO WSUS-->Patch Management-->Approved Patches-->WSUSKeyIndexedTables.xml
            /// </summary>
            public static readonly String[] WSUS_PATCHES_NEEDED_KEYS = new String[] 
                    { FIELD_GUID };

            public static readonly String[] WSUS_PATCHES_NEEDED_FIELDS = new String[] 
                {
                    FIELD_GUID,
                    DEVICES
                };

        }

        /// <summary>
        /// Timeout is one hour (60 * 60 * 1000 ms).
        /// </summary>
        public PatchesNeededCommand()
            : base(AssetDiscoFactory.AssetCollectorType.WsusPatchesNeeded, "PatchesNeeded", 60 * 60 * 1000)
        { }

        #region Public
        public override bool CanRun()
        {
            //check that the next run time has lapsed
            if (!base.CanRun())
            { return false; }
            
            //Add condition to check group config command  available NrRuns>0 and SuccessLastRun is True.
            
            GroupConfigCommand lastGroupConfigCmd = WsusCommandsManager.Instance.GetCommandOfType<GroupConfigCommand>();
            if (lastGroupConfigCmd != null)
            {
                // Waits until the group configuration command has run and its last run succeeded;
                // with no such command queued, discovery may run.
                if (lastGroupConfigCmd.NrRuns == 0 || (lastGroupConfigCmd.NrRuns > 0 && !lastGroupConfigCmd.SuccessLastRun))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        protected override bool DoAssetDiscovery(out T_CimData[] cimData, out string errorMessage)
        {
            // Get the number of updates
            Dictionary<System.Guid, System.Collections.Specialized.StringCollection> PatchesToDevices =
                new Dictionary<System.Guid, System.Collections.Specialized.StringCollection>();

            errorMessage = "Success";

            // Get target(s)
            WsusCommandsManager.Logger.InfoFormat("Patches Needed discovery started.");

            int ComputersCount = 0;
            bool IsTableSubmit = true;
            foreach (WsusComputer computerData in WsusTree.Instance.GetComputers())
            {
                Microsoft.UpdateServices.Administration.UpdateInstallationInfoCollection
                     uiCollection = null;

                ComputersCount++;

                try
                {
                    // A per-computer failure is logged and that computer is skipped; the rest of
                    // the discovery continues.
                    uiCollection = computerData.IComputerTarget.GetUpdateInstallationInfoPerUpdate();
                }
                catch
                {
                    WsusCommandsManager.Logger.Warn("Not able to get  Needed patches for computer : " + computerData.Name);
                }

                if (null == uiCollection)
                {
                    WsusCommandsManager.Logger.InfoFormat("Patches Needed: computer ={0} Needed patches Collection is empty ", computerData.Name);
                    continue;
                }

                foreach (Microsoft.UpdateServices.Administration.IUpdateInstallationInfo uiInfo in uiCollection)
                {
                    // Counts an update as needed while it is not fully installed, including one
                    // installed but waiting for reboot.
                    if (Microsoft.UpdateServices.Administration.UpdateInstallationState.NotInstalled == uiInfo.UpdateInstallationState
                        || Microsoft.UpdateServices.Administration.UpdateInstallationState.Failed == uiInfo.UpdateInstallationState
                        || Microsoft.UpdateServices.Administration.UpdateInstallationState.Downloaded == uiInfo.UpdateInstallationState
                        || Microsoft.UpdateServices.Administration.UpdateInstallationState.InstalledPendingReboot == uiInfo.UpdateInstallationState
                        )
                    {
                        if (!PatchesToDevices.ContainsKey(uiInfo.UpdateId))
                        {
                            PatchesToDevices.Add(uiInfo.UpdateId, new System.Collections.Specialized.StringCollection());
                        }
                        // A computer is added once per update; the dictionary groups computer IDs
                        // under each update ID.
                        PatchesToDevices[uiInfo.UpdateId].Add(computerData.IComputerTarget.Id);
                    }
                }
            }

            WsusCommandsManager.Logger.InfoFormat("Patches Needed: total computers ={0}",ComputersCount);
            WsusCommandsManager.Logger.InfoFormat("Patches Needed: Needed patches identified = {0}",PatchesToDevices.Count);
 
            {
                List<T_CimData> cimList = new List<T_CimData>();

                CimHelper.AddCimDataTable(cimList, WSUSPatchesNeeded.TABLE_NAME,
                            WSUSPatchesNeeded.WSUS_PATCHES_NEEDED_FIELDS,
                    WSUSPatchesNeeded.WSUS_PATCHES_NEEDED_KEYS, Build_CimTable(PatchesToDevices));

                cimData = cimList.ToArray();

                if (!SubmitAssetData(cimData ,"SubmitWSUSNeededPatchList"))
                {
                    // Clearing cimData keeps the failed result from being cached by Execute.
                    cimData = null;
                    IsTableSubmit = false;
                    errorMessage = "SubmitWSUSNeededPatchList Failed";

                }

                return IsTableSubmit;
            }
        }
        private IEnumerable<Dictionary<String, String>> Build_CimTable(
            Dictionary<Guid, System.Collections.Specialized.StringCollection> PatchesToDevices)
        {
            // The same dictionary is reused and yielded every time, so the consumer must copy or
            // use each row before asking for the next.
            Dictionary<String, String> results = new Dictionary<String, String>();
            foreach (Guid update in PatchesToDevices.Keys)
            {
                results[WSUSPatchesNeeded.FIELD_GUID] = update.ToString();

                results[WSUSPatchesNeeded.DEVICES] = MakeString(PatchesToDevices[update]);

                yield return results;
            }
        }
        #region Command Specific

        public override int CompareTo(WsusCommand cmd)
        {
            if (!(cmd is PatchesNeededCommand))
            { return 0; }


            // Newer commands compare lower; any other command type is treated as equal.
            if (this.CreationTime > cmd.CreationTime)
            { return -1; }

            return 1;
        }

        protected override void OnExecutionEnd()
        {
            if (!m_Success)
            {
                // A failure retries after 2 minutes; a success waits 22 hours.
                m_TimeToExecute = DateTime.Now.AddMinutes(2);

                WsusCommandsManager.Logger.WarnFormat("WSUS Needed Patch Discovery failed, it will be resume by {0}", m_TimeToExecute.ToString());
            }
            else
            {
                m_TimeToExecute = DateTime.Now.AddHours(22);
                WsusCommandsManager.Logger.DebugFormat("WSUS Needed Patch Discovery Completed, Next discovery will be at {0}", m_TimeToExecute.ToString());
            }
            // submit itself again
            WsusCommandsManager.Instance.SubmitCommand(this);
        }
        #endregion

    }
    class CleanupCommand : WsusCommand
    {
        Microsoft.UpdateServices.Administration.CleanupScope _Scope;

        #region Constructor
        public CleanupCommand(ServerCleanupParams cleanupParams, int timeout)
            : base(null, "ServerCleanup", timeout)

        {
            _Scope = new Microsoft.UpdateServices.Administration.CleanupScope();

            _Scope.CleanupObsoleteComputers = cleanupParams.CleanupObsoleteComputers;
            _Scope.CleanupObsoleteUpdates = cleanupParams.CleanupObsoleteUpdates;
            _Scope.CleanupUnneededContentFiles = cleanupParams.CleanupContentFiles;
            _Scope.CompressUpdates = cleanupParams.CompressUpdates;
            _Scope.DeclineExpiredUpdates = cleanupParams.DeclineExpiredUpdates;
            _Scope.DeclineSupersededUpdates = cleanupParams.DeclineSupersededUpdates;
           
        }

        public override int CompareTo(WsusCommand cmd)
        {
            if (!(cmd is CleanupCommand))
            { return 0; }

            // Every cleanup command is treated as equal in priority to every other command.
            return 0;
        }
        #endregion

        #region Command Specific
        /// <summary>
        /// actually peforms the command
        /// </summary>
        protected override bool Execute(out string errorMessage)
        {
            errorMessage = "Success";
            Microsoft.UpdateServices.Administration.ICleanupManager cleanupMgr =
                Wsus.Server.GetCleanupManager();
            if (null == cleanupMgr)
            {
                errorMessage = "Cannot get cleanup manager reference";
                return false;
            }

            // This runs synchronously and can take a long time; the timeout passed to the
            // constructor bounds the run.
            cleanupMgr.PerformCleanup(_Scope);
            return true;
        }

        protected override void OnExecutionEnd()
        {
            // A failed cleanup is resubmitted straight away with no delay, so it retries until it
            // succeeds.
            if (!m_Success)
            {
                // submit itself for now, we don't care about refreshing times etc
                WsusCommandsManager.Instance.SubmitCommand(this);
            }

        }
        #endregion
    }
}
