/*
 * Collects patch metadata from the WSUS server and submits it as one CIM table keyed by patch
 * GUID. The first run, or any run the server flags, reads every update; other runs read only
 * updates that arrived since the last saved discovery date and mark the table as a delta. Updates
 * whose properties cannot be read are remembered and added back to the next run's collection.
 * After a successful submit the discovery date is saved and OnExecutionEnd requeues the command.
 * CanRun also lets it start early once a newer WSUS sync has been recorded.
 */
using System;
using System.Collections.Generic;
using Microsoft.UpdateServices.Administration;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using System.Collections.Specialized;
using System.Globalization;
namespace WSUSManager
{
    class PatchDiscoveryCommand : WsusAssetDiscoCommand
    {
        #region Constructor
        /// <summary>
        /// Column names for the submitted table; WSUS_PATCHES_FIELDS gives the column list, and the
        /// row keys built in Build_CimTable use the same strings as literals, so a rename must
        /// change both places.
        /// </summary>
        private static class WSUSPatches
        {
            #region Public members
            public const string TABLE_NAME = "wsus_server_patch";
            public const string FIELD_GUID = "PatchGUID";
            public const string TITLE = "Title";
            public const string DESCRIPTION = "Description";
            public const string SEVERITY = "Severity";
            public const string CREATION_DATE = "CreationDate";
            public const string CLASSIFICATION = "Classification";
            public const string INFO_URLS = "InfoUrls";
            public const string KBNUMBERS = "KBNumbers";
            public const string UNINSTALL_SUPPORTED = "UninstallSupported";
            public const string EULA = "EULA";
            public const string DEADLINE_SUPPORTED = "InstallationDeadlineSupported";
            public const string PRODUCTS = "Products";
            public const string SUPERSEDED = "Superseded";
            public const string REMOVABLE = "Removable";
            public const string RESTART_BEHAVIOR = "RestartBehavior";
            public const string MAY_REQUEST_USER_INPUT = "MayRequestUserInput";
            public const string MUST_BE_INSTALLED_EXCLUSIVELY = "MustBeInstalledExclusively";
            public const string UPDATES_SEPERSEDING_THIS_UPDATE = "UpdatesSupersedingThisUpdate";
            public const string UPDATES_SEPERSEDED_BY_THIS_UPDATE = "UpdatesSupersededByThisUpdate";
            public const string LANGUAGES_SUPPORTED = "LanguagesSupported";
            #endregion

            #region Initialization 

            public static readonly string[] WSUS_PATCHES_FIELDS = new string[] 
            { 
                    FIELD_GUID,
                    TITLE,
                    DESCRIPTION,
                    SEVERITY,
                    CREATION_DATE,
                    CLASSIFICATION,
                    INFO_URLS,
                    KBNUMBERS,
                    UNINSTALL_SUPPORTED,
                    EULA,
                    DEADLINE_SUPPORTED,
                    PRODUCTS,
                    SUPERSEDED,
                    REMOVABLE,
                    RESTART_BEHAVIOR,
                    MAY_REQUEST_USER_INPUT,
                    MUST_BE_INSTALLED_EXCLUSIVELY,
                    UPDATES_SEPERSEDING_THIS_UPDATE,
                    UPDATES_SEPERSEDED_BY_THIS_UPDATE,
                    LANGUAGES_SUPPORTED
            } ;

            /// <summary>
            /// PatchGUID alone is the row key for this table.
            /// </summary>
            public static readonly string[] WSUS_PATCHES_KEYS = new string[] 
            { 
                    FIELD_GUID
            } ;
            #endregion
        }
        /// <summary>
        /// 60 * 60 * 1000 evaluates to 3,600,000. The language map is built here, once per command
        /// instance.
        /// </summary>
        public PatchDiscoveryCommand()
            : base(AssetDiscoFactory.AssetCollectorType.WsusPatchInfo, "PatchDiscovery", 60 * 60 * 1000)
        {
            _FailedPatches = new List<IUpdate>();
            BuildLanguageMaping();
        }
        /// <summary>
        /// Maps each lowercase culture name to its English name, e.g. "fr-fr" to "French (France)";
        /// when two cultures share a lowercase name the first one enumerated is kept, so Add never
        /// throws on a duplicate.
        /// </summary>
        private void BuildLanguageMaping()
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                if (!LangColl.ContainsKey(culture.Name.ToString().ToLower()))
                {
                    LangColl.Add(culture.Name.ToLower(), culture.EnglishName);
                }
            }
        }
        #endregion

        #region Private members
        private List<IUpdate> _FailedPatches;
        Dictionary<string, string> LangColl = new Dictionary<string, string>();
        #endregion

        #region SemiSynchCommand overrides
        /// <summary>
        /// Returns false when fetching or submitting fails, with errorMessage saying which; cimData
        /// is null on every return because the data is submitted here rather than handed back.
        /// </summary>
        protected override bool DoAssetDiscovery(out T_CimData[] cimData, out string errorMessage)
        {
             errorMessage = "Success";
             DateTime prev_disc_date = ApplianceConfig.Instance.LastPatchDiscoveryDate;
             DateTime curDateTime = DateTime.Now;
             WsusCommandsManager.Logger.Info("Patch discovery started. Previous discovery was on: " + prev_disc_date.ToString());

             bool isfulldisc = false;
             TimeSpan time_span = DateTime.Now.Subtract(prev_disc_date);
             // Only from the second run on is the server asked whether a full discovery is needed.
             if (this.NrRuns == 0)
             {
                 //this is the first reboot of the machine
                 //do full always
                 isfulldisc = true;
             }
             else
             {
                 string localIP = CimHelper.GetLocalPrimaryIPAddress().ToString();
                 if (ServerProxy.Instance.IsFullAssetDiscoRequired(localIP, "wsus_server_patch"))
                 {
                     isfulldisc = true;
                 }
             }

             //get the data rows
             UpdateCollection updates = null;
             bool getDataStatus = true;
             try
             {
                 // The time is taken again just before querying, and this value, not the start
                 // time, becomes the next run's lower bound, so the delta window runs from
                 // prev_disc_date up to the moment the query began.
                 curDateTime = DateTime.Now;
                 if (isfulldisc)
                 {
                     //Get All patches
                     updates = Wsus.Server.GetUpdates();
                 }
                 else
                 {
                     UpdateScope scope = new Microsoft.UpdateServices.Administration.UpdateScope();
                     // Arrival dates, not creation dates, bound the delta, so an old patch newly
                     // synced to the server still falls into the window.
                     scope.FromArrivalDate = prev_disc_date;
                     scope.ToArrivalDate = curDateTime;
                     updates = Wsus.Server.GetUpdates(scope);
                 }
             }
             catch (Exception ex)
             {
                 errorMessage = "Wsus server GetUpdates failed : " + ex.Message;
                 getDataStatus = false;
             }
             if (getDataStatus)
             {
                 #region add failed patch again
                 ////28/10/08 GS#11115-1. Wrong Patches Info In RC For Wsus Server Configuration
                 foreach (IUpdate _IUpdateTmp in _FailedPatches)
                 {
                     // Re-adds updates whose fields failed in the previous run; an Add that throws
                     // is ignored so one bad entry cannot stop the discovery.
                     try
                     {
                         updates.Add(_IUpdateTmp);
                     }
                     catch
                     {
                     }
                 }
                 // Clearing happens before Build_CimTable is enumerated, so failures recorded
                 // during this run's enumeration stay in the list for the next run.
                 _FailedPatches.Clear();
                 #endregion
                 
                 List<T_CimData> TableList = new List<T_CimData>();
                 // Build_CimTable is lazy, so update properties are read and failures recorded
                 // only when its sequence is enumerated.
                 CimHelper.AddCimDataTable(TableList,
                     WSUSPatches.TABLE_NAME,
                     WSUSPatches.WSUS_PATCHES_FIELDS,
                     WSUSPatches.WSUS_PATCHES_KEYS,
                     Build_CimTable(updates));
                 // TableList holds only the table just added, so index 0 is the patch table,
                 // marked delta when only the arrival window was read.
                 if (!isfulldisc)
                     TableList[0].delta = true;

                 cimData = TableList.ToArray();
                 // updates.Count includes the re-added failed patches, even those that fail again
                 // in this run.
                 WsusCommandsManager.Logger.InfoFormat("Patch discovery: New Patches = {0}, Delta = {1}", updates.Count, isfulldisc ? "false" : "true");
                 //submit Data
                 if (!SubmitAssetData(cimData, "SubmitWSUSPatchList"))
                 {
                     cimData = null;
                     getDataStatus = false;
                     errorMessage = "SubmitWSUSPatchList Failed";
                 }
                 else
                 {
                     // The discovery date advances only after a successful submit, so a failed
                     // fetch or submit reads the same window again next time.
                     cimData = null;
                     //save the last LastPatchDiscoveryDate
                     ApplianceConfig.Instance.LastPatchDiscoveryDate = curDateTime;
                     ApplianceConfig.Instance.Save();
                 }
             }
             else
                 cimData = null;
             return getDataStatus;
        }

        /// <summary>
        /// Yields one row per update whose properties all read without throwing; an update that
        /// throws is added to _FailedPatches and skipped. The same dictionary instance is refilled
        /// for every update, so each yielded row holds its values only until enumeration moves on.
        /// </summary>
        IEnumerable<Dictionary<string, string>> Build_CimTable(UpdateCollection updatesCollection)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            foreach (IUpdate update in updatesCollection)
            {
                bool success = true;
                try
                {
                    results["PatchGUID"] = update.Id.UpdateId.ToString();
                    results["Title"] = update.Title;
                    results["Description"] = update.Description;
                    results["Severity"] = Enum.GetName(update.MsrcSeverity.GetType(), update.MsrcSeverity);
                    // CreationDate is written with millisecond precision followed by a fixed "
                    // +0000" suffix, whatever the DateTime kind of the source value.
                    results["CreationDate"] = update.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + " +0000";
                    results["Classification"] = update.UpdateClassificationTitle;
                    results["InfoUrls"] = MakeString(update.AdditionalInformationUrls);
                    results["KBNumbers"] = MakeString(update.KnowledgebaseArticles);
                    results["UninstallSupported"] = update.UninstallationBehavior.IsSupported ? "true" : "false";
                    // EULA is null when the update has no license agreement.
                    results["EULA"] = update.HasLicenseAgreement ? update.GetLicenseAgreement().Text : null;
                    // InstallationDeadlineSupported is the negation of CanRequestUserInput, and
                    // Removable below repeats UninstallSupported.
                    results["InstallationDeadlineSupported"] = update.InstallationBehavior.CanRequestUserInput ? "false" : "true";
                    results["Products"] = MakeString(update.ProductTitles);
                    results["Superseded"] = update.IsSuperseded ? "true" : "false";
                    results["Removable"] = update.UninstallationBehavior.IsSupported ? "true" : "false";
                    results["RestartBehavior"] = update.InstallationBehavior.RebootBehavior.ToString();
                    results["MayRequestUserInput"] = update.InstallationBehavior.CanRequestUserInput ? "true" : "false";
                    results["MustBeInstalledExclusively"] = update.InstallationBehavior.Impact == InstallationImpact.RequiresExclusiveHandling ? "true" : "false";
                    // Related update sets are stored as their update IDs joined by MakeString.
                    results["UpdatesSupersededByThisUpdate"] = GetUpdateIdsFromCollection(update.GetRelatedUpdates(UpdateRelationship.UpdatesSupersededByThisUpdate));
                    results["UpdatesSupersedingThisUpdate"] = GetUpdateIdsFromCollection(update.GetRelatedUpdates(UpdateRelationship.UpdatesSupersedingThisUpdate));
                    results["LanguagesSupported"] = BuildLanguagesSupported(update.GetSupportedUpdateLanguages());
                }
                catch (Exception exc)
                {
                    //28/10/08 GS#11115-1. Wrong Patches Info In RC For Wsus Server Configuration
                    _FailedPatches.Add(update);
                    success = false;
                    WsusCommandsManager.Logger.DebugFormat("Patch : {0} failed : {1}", update.Title, exc.Message);
                }
                
                if(success)
                    yield return results;
            }
        }
        
        /// <summary>
        /// Collects the UpdateId string of each given update and joins them through MakeString.
        /// </summary>
        private String GetUpdateIdsFromCollection(UpdateCollection _UpdateCollection)
        {
            String _UpdateIds = "";
            StringCollection _UpdateIdColl = new StringCollection();

            foreach (IUpdate _UpdateTemp in _UpdateCollection)
            {
                _UpdateIdColl.Add(_UpdateTemp.Id.UpdateId.ToString());
            }
            _UpdateIds = MakeString(_UpdateIdColl);
            _UpdateIdColl.Clear();
            return _UpdateIds;
        }
        /// <summary>
        /// Translates language codes to English names through LangColl. An "all" entry in any
        /// letter case adds "All" and stops the loop, though names already added stay, so ["fr",
        /// "ALL"] gives French then All. Codes not found as keys are dropped; the keys are
        /// lowercase and the lookup is exact, so a code with capitals matches nothing.
        /// </summary>
        private String BuildLanguagesSupported(StringCollection _LanguageCollection)
        {
            StringCollection coll = new StringCollection();
            String _language = "";
            foreach (String _Language in _LanguageCollection)
            {
                if (String.Equals("all", _Language, StringComparison.OrdinalIgnoreCase))
                {
                    coll.Add("All");
                    break;
                }
                else
                {
                    if (LangColl.ContainsKey(_Language))
                        coll.Add(LangColl[_Language]);
                }
            }

            _language = MakeString(coll);
            coll.Clear();
            return _language;
        }
        /// <summary>
        /// After a failure the next attempt is two hours out, after a success twenty-two hours; the
        /// command then requeues itself so discovery recurs.
        /// </summary>
        protected override void OnExecutionEnd()
        {
            if (!m_Success)
            {
                m_TimeToExecute = DateTime.Now.AddHours(2);
                WsusCommandsManager.Logger.WarnFormat("WSUS Patch Discovery failed, it will be resume by {0}", m_TimeToExecute.ToString());
            }
            else
            {
                m_TimeToExecute = DateTime.Now.AddHours(22);
                WsusCommandsManager.Logger.DebugFormat("WSUS Patch Discovery Completed, Next discovery will be at {0}", m_TimeToExecute.ToString());
            }
            WsusCommandsManager.Instance.SubmitCommand(this);
        }
        
        /// <summary>
        /// Starts when the scheduled time has passed, or early when the recorded WSUS sync time is
        /// at or after the last patch discovery date and the agent status is started or connected;
        /// otherwise it waits.
        /// </summary>
        public override bool CanRun()
        {
            if (m_TimeToExecute <= DateTime.Now)
            {
                WsusCommandsManager.Logger.Warn("WSUS Patch Discovery is set to run. Condition matched by TimeToExecute");
                return true;
            }
            //if it is done first time after wsusslient data is available
            if (DiscoveryConfig.Instance.LastWSUSSyncTime >= ApplianceConfig.Instance.LastPatchDiscoveryDate)
            {
                if (StatusMachine.Instance.Status == AgentStatus.AGENT_STARTED
                    || StatusMachine.Instance.Status == AgentStatus.CONNECTED)
                {
                    WsusCommandsManager.Logger.WarnFormat("WSUS Patch Discovery is set to run. Condition matched by " +
                        "LastWSUSSyncTime WSUSServerConfigData.Instance.LastWSUSSyncTime: {0} >= ApplianceConfig.Instance.LastPatchDiscoveryDate{1}",
                        DiscoveryConfig.Instance.LastWSUSSyncTime, ApplianceConfig.Instance.LastPatchDiscoveryDate);
                    return true;
                }
            }
            return false;
        }
        #endregion
        
        #region Command overrides
        /// <summary>
        /// Orders only against other patch discovery commands and returns 0 otherwise; unlike
        /// GroupConfigCommand, the newer command sorts first, and equal creation times give 1.
        /// </summary>
        public override int CompareTo(WsusCommand cmd)
        {
            if (!(cmd is PatchDiscoveryCommand)) return 0;
            if (CreationTime > cmd.CreationTime) return -1;
            return 1;
        }
        #endregion

    }
}
