/*
 * Applies WSUS approvals and declines described by a T_Config, supplied directly or downloaded as
 * gzipped XML. Execute picks the path: two plain values mean URL plus SHA1, which DownloadTConfig
 * fetches, checks and unpacks before ParseXMLandGenerateTConfig streams the XML and hands one
 * patch at a time to ExecuteSingle. Otherwise Execute_TConfigBased walks complexValues in one
 * pass. Both paths fetch each update by GUID, find target groups in WsusTree, and tally attempts
 * and failures per action in ApprovalStat counters. They then report the failure counts to
 * WSUSServerErrors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
    internal class PatchesApprovalCommand : WsusCommand
    {
        /// <summary>
        /// Per-action tally. The keys Install, Uninstall and NotApproved equal UpdateApprovalAction
        /// member names, so approvalAction.ToString() finds the right entry; Declined is used only
        /// by the decline branch.
        /// </summary>
        private class ApprovalStat
        {
            public String ApprovalName;
            public int CountApplied;
            public int CountFailed;
            public ApprovalStat(String name)
            {
                ApprovalName = name;
                CountApplied = 0;
                CountFailed = 0;
            }
        }

        public PatchesApprovalCommand(T_Config config, int timeout)
            : base(config, "PatchesApproval", timeout)
        {
                        
        }

        protected PatchesApprovalCommand(T_Config config, String cmdName, int timeout)
            : base(config, cmdName, timeout)
        {
        }

        /// <summary>
        /// Every instance compares equal to any other command, so this type adds no ordering of its
        /// own.
        /// </summary>
        public override int CompareTo(WsusCommand cmd)
        {
            return 0;
        }

        public override bool CanRun()
        {
            if (!base.CanRun())
                return false;

            //if already executed during this run - dont run !
            GroupConfigCommand cfgCmd = WsusCommandsManager.Instance.GetCommandOfType<GroupConfigCommand>();
            // When a GroupConfigCommand is registered, it must have run at least once and its last
            // run must have succeeded. With none registered, this check is skipped.
            if (cfgCmd != null)
            {
                if (cfgCmd.NrRuns == 0 || (cfgCmd.NrRuns > 0 && !cfgCmd.SuccessLastRun)) return false;
            }

            return true;
        }

        protected override Boolean Execute(out string errorMessage)
        {
            // A null configuration is the only case reported as failure before any work is done;
            // an empty list below is reported as success.
            if (m_Config == null)
            {
                errorMessage = "Patch approval list is NULL";
                return false;
            }
            else if((m_Config.complexValues == null || m_Config.complexValues.Length == 0) &&
                    (m_Config.values == null || m_Config.values.Length == 0))
            {
                errorMessage = "Patch approval list is empty";
                return true;
            }

            // Initialize success path
            errorMessage = "Success";

            // Exactly two plain values are read as download URL and SHA1. Any other count, such as
            // one or three, goes to the tree-based path, which reads complexValues instead.
            if (m_Config != null && m_Config.values != null && m_Config.values.Length == 2)
            {
                WsusCommandsManager.Logger.Debug("Launching DownloadAndGenrateTConfig....");
                // Only this branch can return false from Execute, when no verified file could be
                // obtained. The tree-based path always ends in true.
                return DownloadAndGenrateTConfig(out errorMessage);
            }
            else
            {
                WsusCommandsManager.Logger.Debug("Launching Execute_TConfigBased....");
                Execute_TConfigBased(out errorMessage);
            }

            return true;
        }

        /// <summary>
        /// Handles every update in m_Config.complexValues and writes one summary at the end. key1
        /// is the update GUID. A non-empty values array means an update-wide action. Otherwise
        /// complexValues holds one entry per group: key1/key2 name the group, values[0] is the
        /// approval and values[1] an optional deadline.
        /// </summary>
        private void Execute_TConfigBased(out string errorMessage)
        {
            errorMessage = "Success";

            Dictionary<String, ApprovalStat> CountByApprovals = new Dictionary<String, ApprovalStat>();
            CountByApprovals["Declined"] = new ApprovalStat("Declined");
            CountByApprovals["Install"] = new ApprovalStat("Install");
            CountByApprovals["Uninstall"] = new ApprovalStat("Uninstall");
            CountByApprovals["NotApproved"] = new ApprovalStat("NotApproved");

            int TotalApprovals = 0;
            foreach (T_Config cfgUpdate in m_Config.complexValues)
            {
                // First extract the required fields -> update id
                UpdateRevisionId updateRevId = new UpdateRevisionId(new Guid(cfgUpdate.key1), 0);
                IUpdate wsusUpdate = null;
                try
                {
                    wsusUpdate = Wsus.Server.GetUpdate(updateRevId);
                }
                catch (WsusInvalidDataException)
                {
                    WsusCommandsManager.Logger.Debug("Unable to get update : " + cfgUpdate.key1);
                }
                catch (WsusObjectNotFoundException)
                {
                    WsusCommandsManager.Logger.Debug("Unable to find an update with the given id : " + cfgUpdate.key1);
                }

                // Updates the server cannot return are skipped and not counted. TotalApprovals
                // therefore counts updates found, not per-group approvals.
                if (wsusUpdate == null)
                    continue;
                TotalApprovals++;
                
                if (WsusCommandsManager.Logger.IsDebugEnabled)
                {
                    WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Processing", wsusUpdate.Title, updateRevId.UpdateId);
                }
                
                // then get actions
                if (cfgUpdate.values != null && cfgUpdate.values.Length > 0)
                {
                    // Only Declined, in any letter case, is an update-wide action; any other value
                    // is logged and the update skipped. In both cases the group entries are never
                    // read.
                    if (cfgUpdate.values[0].Equals("Declined", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // This is incremented before Decline is called, so CountApplied counts
                            // attempts, including those that then fail and also add to
                            // CountFailed.
                            CountByApprovals["Declined"].CountApplied++;
                            wsusUpdate.Decline();
                            if (WsusCommandsManager.Logger.IsDebugEnabled)
                            {
                                WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Declined", wsusUpdate.Title, updateRevId.UpdateId);
                            }
                        }
                        catch (Exception e)
                        {
                            CountByApprovals["Declined"].CountFailed++;
                            WsusCommandsManager.Logger.DebugFormat("Cannot decline update {0}, exception : {1}", wsusUpdate.Title, e.Message);
                        }
                        continue;
                    }
                    else
                    {
                        WsusCommandsManager.Logger.ErrorFormat("Not recognized action {0} for patch {1}",
                                cfgUpdate.values[0], wsusUpdate.Title);
                        continue;
                    }
                }
                else // per group approvals
                {
                    // for every group 
                    foreach (T_Config cfgGroup in cfgUpdate.complexValues)
                    {
                        // A group needs key1; key2, when present, is appended after a percent
                        // sign. For example, key1 GroupA with key2 Site1 is looked up as
                        // GroupA%Site1.
                        String groupName = cfgGroup.key1;
                        if (String.IsNullOrEmpty(groupName))
                        {
                            WsusCommandsManager.Logger.ErrorFormat("Customer name is null or empty for patch {0}", wsusUpdate.Title);
                            continue;
                        }
                        if (!String.IsNullOrEmpty(cfgGroup.key2))
                            groupName += "%" + cfgGroup.key2;

                        // now get the tree node for this group
                        WsusGroup group = (WsusGroup)WsusTree.Instance.GetGroup(groupName);
                        // GetGroup returns null for unknown names, so a missing group is logged at
                        // Info and skipped without touching any counter.
                        if (group == null)
                        {
                            WsusCommandsManager.Logger.InfoFormat("Group {0} doesn't exist", groupName);
                            continue;
                        }

                        // extract per group approvals and approve for this group
                        if (cfgGroup.values == null || cfgGroup.values.Length == 0)
                        {
                            WsusCommandsManager.Logger.ErrorFormat("Patch {0} has no approval defined for group {1}", wsusUpdate.Title, groupName);
                            continue;
                        }

                        // Matching is exact and case-sensitive. Install and Uninstall map to their
                        // actions; any other text, such as install or Decline, falls back to
                        // NotApproved.
                        String approvalValue = cfgGroup.values[0];
                        
                        UpdateApprovalAction approvalAction = 
                            approvalValue == "Install" ? UpdateApprovalAction.Install : 
                            (approvalValue == "Uninstall" ? UpdateApprovalAction.Uninstall : UpdateApprovalAction.NotApproved);

                        // MinValue stands for no deadline. A second value must match yyyy-MM-dd
                        // HH:mm:ss exactly, with the current culture since the provider is null.
                        // An empty, null or unparsable value is logged, and the approval goes
                        // ahead without a deadline.
                        DateTime deadLine = DateTime.MinValue;
                        if (cfgGroup.values.Length >= 2)
                        {
                            try
                            {
                               deadLine = DateTime.ParseExact(cfgGroup.values[1], "yyyy-MM-dd HH:mm:ss", null);
                            }
                            catch (Exception ex)
                            {
                               WsusCommandsManager.Logger.ErrorFormat("Cannot parse deadline {0} for update: {1}, group {2}, exception: {3}", 
                                                                cfgGroup.values[1], wsusUpdate.Title, group.Name, ex.Message);
                            }
                        }

                        try
                        {
                            CountByApprovals[approvalAction.ToString()].CountApplied++;
                            // accept eula if necessary, only when approval action is install
                            if (approvalAction == UpdateApprovalAction.Install && wsusUpdate.RequiresLicenseAgreementAcceptance)
                            {
                                wsusUpdate.AcceptLicenseAgreement();
                            }

                            // Any parsed deadline is later than MinValue, so the deadline overload
                            // is chosen exactly when parsing succeeded.
                            if (deadLine > DateTime.MinValue)
                            {
                                wsusUpdate.Approve(approvalAction, group.IComputerTargetGroup, deadLine);
                            }
                            else
                            {
                                wsusUpdate.Approve(approvalAction, group.IComputerTargetGroup);
                            }
                            if (WsusCommandsManager.Logger.IsDebugEnabled)
                            {
                                WsusCommandsManager.Logger.DebugFormat("---- Group:{0} Update:{1}", group.IComputerTargetGroup.Name, approvalAction.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            CountByApprovals[approvalAction.ToString()].CountFailed++;
                            WsusCommandsManager.Logger.DebugFormat("Cannot approve update: {0} on group: {1} for action: {2} exception : {3}",
                                                                    wsusUpdate.Title, group.Name, approvalAction.ToString(), e.Message);
                        }
                    }
                }
            }

            // Failures are summed over all four actions. WSUSServerErrors gets StartUpdating, then
            // one SetFailedApprovals per action that had failures, then StopUpdating with whether
            // any failed, in that order.
            int nrFailed = 0;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Total Approvals : " + TotalApprovals.ToString());
            WSUSServerErrors.Instance.StartUpdating();
            foreach(ApprovalStat stat in CountByApprovals.Values)
            {
                nrFailed += stat.CountFailed;
                sb.AppendLine(stat.ApprovalName + " Total = " + stat.CountApplied.ToString() + " Failed = " + stat.CountFailed.ToString());
                if (stat.CountFailed > 0)
                {
                    WSUSServerErrors.Instance.SetFailedApprovals(stat.ApprovalName, stat.CountFailed);
                }
            }
            WSUSServerErrors.Instance.StopUpdating(nrFailed > 0);
            sb.AppendLine("Total failed approvals = " + nrFailed.ToString());
            WsusCommandsManager.Logger.Info(sb.ToString());
        }

        /// <summary>
        /// Does the per-update work of one Execute_TConfigBased iteration for a single patch, but
        /// adds to counters owned by the caller. CountByApprovals and TotalApprovals are passed in
        /// so totals accumulate across every patch parsed from one file. A decline or an unknown
        /// action does not return early; it falls through to the per-patch summary.
        /// </summary>
        private void ExecuteSingle(out string errorMessage, T_Config SinglePatch, Dictionary<String, ApprovalStat> CountByApprovals, ref long TotalApprovals)
        {
            // Initialize success path
            errorMessage = "Success";
            
            // First extract the required fields -> update id
            UpdateRevisionId updateRevId = new UpdateRevisionId(new Guid(SinglePatch.key1), 0);
            IUpdate wsusUpdate = null;
            try
            {
                wsusUpdate = Wsus.Server.GetUpdate(updateRevId);
            }
            catch (WsusInvalidDataException)
            {
                WsusCommandsManager.Logger.Info("Unable to get update : " + SinglePatch.key1);
            }
            catch (WsusObjectNotFoundException)
            {
                WsusCommandsManager.Logger.Info("Unable to find an update with the given id : " + SinglePatch.key1);
            }

            if (wsusUpdate == null)
                return;

            TotalApprovals++;

            if (WsusCommandsManager.Logger.IsDebugEnabled)
            {
                WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Processing", wsusUpdate.Title, updateRevId.UpdateId);
            }

            // then get actions
            if (SinglePatch.values != null && SinglePatch.values.Length > 0)
            {
                if (SinglePatch.values[0].Equals("Declined", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        CountByApprovals["Declined"].CountApplied++;
                        wsusUpdate.Decline();
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("Update: {0}, Declined", wsusUpdate.Title);
                        }
                    }
                    catch (Exception e)
                    {
                        CountByApprovals["Declined"].CountFailed++;
                        WsusCommandsManager.Logger.DebugFormat("Cannot decline update {0}, exception : {1}", wsusUpdate.Title, e.Message);
                    }
                }
                else
                {
                    WsusCommandsManager.Logger.ErrorFormat("Not recognized action {0} for patch {1}",
                            SinglePatch.values[0], wsusUpdate.Title);
                }
            }
            else // per group approvals
            {
                // for every group 
                foreach (T_Config cfgGroup in SinglePatch.complexValues)
                {
                    String groupName = cfgGroup.key1;
                    if (String.IsNullOrEmpty(groupName))
                    {
                        WsusCommandsManager.Logger.ErrorFormat("Customer name is null or empty for patch {0}", wsusUpdate.Title);
                        continue;
                    }
                    if (!String.IsNullOrEmpty(cfgGroup.key2))
                        groupName += "%" + cfgGroup.key2;

                    // now get the tree node for this group
                    WsusGroup group = (WsusGroup)WsusTree.Instance.GetGroup(groupName);
                    if (group == null)
                    {
                        WsusCommandsManager.Logger.InfoFormat("Group {0} doesn't exist", groupName);
                        continue;
                    }

                    // extract per group approvals and approve for this group
                    if (cfgGroup.values == null || cfgGroup.values.Length == 0)
                    {
                        WsusCommandsManager.Logger.ErrorFormat("Patch {0} has no approval defined for group {1}", wsusUpdate.Title, groupName);
                        continue;
                    }

                    // The XML parser leaves this null when a Group has no approval attribute. Null
                    // matches neither string, so such a group is set to NotApproved.
                    String approvalValue = cfgGroup.values[0];

                    UpdateApprovalAction approvalAction =
                        approvalValue == "Install" ? UpdateApprovalAction.Install :
                        (approvalValue == "Uninstall" ? UpdateApprovalAction.Uninstall : UpdateApprovalAction.NotApproved);

                    DateTime deadLine = DateTime.MinValue;
                    // Unlike the tree-based path, a null or empty deadline is skipped without
                    // logging. The parser leaves this slot null when the Group has no deadline
                    // attribute.
                    if (cfgGroup.values.Length >= 2 && !String.IsNullOrEmpty(cfgGroup.values[1]))
                    {
                        try
                        {
                            deadLine = DateTime.ParseExact(cfgGroup.values[1], "yyyy-MM-dd HH:mm:ss", null);
                        }
                        catch (Exception ex)
                        {
                            WsusCommandsManager.Logger.ErrorFormat("Cannot parse deadline {0} for update: {1}, group {2}, exception: {3}",
                                                             cfgGroup.values[1], wsusUpdate.Title, group.Name, ex.Message);
                        }
                    }

                    try
                    {
                        CountByApprovals[approvalAction.ToString()].CountApplied++;
                        // accept eula if necessary, only when approval action is install
                        if (approvalAction == UpdateApprovalAction.Install && wsusUpdate.RequiresLicenseAgreementAcceptance)
                        {
                            wsusUpdate.AcceptLicenseAgreement();
                        }

                        if (deadLine > DateTime.MinValue)
                        {
                            wsusUpdate.Approve(approvalAction, group.IComputerTargetGroup, deadLine);
                        }
                        else
                        {
                            wsusUpdate.Approve(approvalAction, group.IComputerTargetGroup);
                        }
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("---- Group:{0} Update:{1}", group.IComputerTargetGroup.Name, approvalAction.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        CountByApprovals[approvalAction.ToString()].CountFailed++;
                        WsusCommandsManager.Logger.DebugFormat("Cannot approve update: {0} on group: {1} for action: {2} exception : {3}",
                                                                wsusUpdate.Title, group.Name, approvalAction.ToString(), e.Message);
                    }
                }
            }

            if (WsusCommandsManager.Logger.IsDebugEnabled)
            {
                WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Completed", wsusUpdate.Title, updateRevId.UpdateId);
            }
            

            // The counters are shared, so each SetFailedApprovals call here carries the cumulative
            // failures so far, not only this patch's. The text goes only to the debug log.
            int nrFailed = 0;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Total Approvals completed: " + TotalApprovals.ToString());
            WSUSServerErrors.Instance.StartUpdating();
            foreach (ApprovalStat stat in CountByApprovals.Values)
            {
                nrFailed += stat.CountFailed;
                sb.AppendLine(stat.ApprovalName + " Total = " + stat.CountApplied.ToString() + " Failed = " + stat.CountFailed.ToString());
                
                if (stat.CountFailed > 0)
                {
                    WSUSServerErrors.Instance.SetFailedApprovals(stat.ApprovalName, stat.CountFailed);
                }
            }
            WSUSServerErrors.Instance.StopUpdating(nrFailed > 0);
            sb.AppendLine("Total failed approvals = " + nrFailed.ToString());
            if (WsusCommandsManager.Logger.IsDebugEnabled)
            {
                WsusCommandsManager.Logger.Debug(sb.ToString());
            }
        }

        /// <summary>
        /// PatchesApprovalTamperProofCmd overrides this without calling it.
        /// </summary>
        protected override void OnExecutionEnd()
        {
            base.OnExecutionEnd();
        }

        #region DownloadAndGenrateApprovalCommand


        /// <summary>
        /// Start point of Download and Generate Impl
        /// </summary>
        private bool DownloadAndGenrateTConfig( out string errorMessage)
        {
            // Downloads into the cache folder and parses the file only after a verified download
            // and decompression. Both files are deleted once parsing returns. True means the file
            // was obtained, with errorMessage taken from the parser; false means all retries
            // failed.
            string DownloadUrl = null;
            string SHA1Value = null;
            string DownloadedFilePath = null;
            string fileName = null;
            string DecompressedFilePath = null;
            errorMessage = "";
            
            DownloadedFilePath = Utility.GetCacheFolder();

            DownloadUrl = this.m_Config.values[0];
            // The file name is everything after the first slash, so dir/approvals.xml.gz gives
            // approvals.xml.gz. With no slash, IndexOf returns -1, the substring starts at 0 and
            // the whole string is used.
            fileName = DownloadUrl.Substring(DownloadUrl.IndexOf("/") + 1);
            SHA1Value = this.m_Config.values[1];

            // The cache folder and the name are joined with a backslash. Every retry downloads to
            // this same path.
            DownloadedFilePath = DownloadedFilePath + "\\" + fileName;
            WsusCommandsManager.Logger.DebugFormat("File {0} SHA1: {1} received for PatchApproval", DownloadUrl, SHA1Value);

            //Only comparison of SHA1 Value. No Signature Check.
            if (this.DownloadTConfig(DownloadUrl, SHA1Value, DownloadedFilePath, out DecompressedFilePath))
            {
                // Parse XML and Generate the In Memory TConfig Structures and Execute.
                this.ParseXMLandGenerateTConfig(DecompressedFilePath, out errorMessage);
                //Delete the Files from Tempfolder.
                DeleteTConfigFile(DownloadedFilePath, DecompressedFilePath);
                return true;
            }
            else
            {
                // No files are deleted on this path; whatever DownloadTConfig left in the cache
                // folder stays there.
                WsusCommandsManager.Logger.DebugFormat("DownloadAndGenrateTConfig: File {0} Download failed.", DownloadUrl);
                errorMessage = "File Download failed.";
                return false;
            }
        }


        /// <summary>
        /// Makes up to three attempts. Each attempt downloads to DownloadTo, checks the SHA1 with
        /// FileDownloader.CompareFile and, on a match, decompresses. The loop stops at the first
        /// successful decompression. A checksum mismatch, a failed decompression or a download
        /// exception moves on to the next attempt; after the third, DownloadState is still false.
        /// </summary>
        private bool DownloadTConfig(string FileURL, string SHA1Value, string DownloadTo, out string DecompressedFilePath)
        {
            bool DownloadState = false;
            int retry = 0;
            DecompressedFilePath = null;
            const int WSUS_MaxDownloadRetries = 3;

            try
            {
                for (retry = 0; retry < WSUS_MaxDownloadRetries; retry++)
                {

                    try
                    {
                        FileDownloader.DownloadFromServer(FileURL, DownloadTo);
                        if (FileDownloader.CompareFile(DownloadTo, SHA1Value, 0))
                        {
                            WsusCommandsManager.Logger.DebugFormat("File {0} with SHA1: {1} for PatchApproval, Downloaded succesfuly as {2}", FileURL, SHA1Value, DownloadTo);
                            try
                            {
                                DecompressedFilePath = null;
                                DownloadState = DecompressGz(DownloadTo, out DecompressedFilePath);
                                if (DownloadState)
                                    break;
                            }
                            catch (Exception e)
                            {
                                WsusCommandsManager.Logger.ErrorFormat("ExtractFiles: Extract files failed. Exception: {0}", e);
                            }
                        }
                        else
                        {
                            WsusCommandsManager.Logger.DebugFormat("File {0} download. Checksum Mismatch", FileURL);
                        }
                    }
                    catch (Exception)
                    {
                        WsusCommandsManager.Logger.DebugFormat("File {0} download failed. Retry in progress: {1}", FileURL, retry);
                    }
                }
            }
            catch (Exception)
            {
                WsusCommandsManager.Logger.DebugFormat("File {0} download failed.", FileURL);
            }
            return DownloadState;
        }

        /// <summary>
        /// Streams the approval XML one Patch element at a time. Each element becomes a one-patch
        /// T_Config that goes straight to ExecuteSingle, with shared counters giving the final
        /// summary. The file holds Patch elements (attribute 0 is the update GUID; an optional
        /// attribute 1 of true declines it) containing Group elements with name, name2, approval
        /// and deadline attributes.
        /// </summary>
        private void ParseXMLandGenerateTConfig(string DownloadedFilePath, out string errorMessage)
        {
            String dnPatchId = null;
            long TotalApprovals = 0;
            errorMessage = "Success";
            
            Dictionary<String, ApprovalStat> CountByApprovals = new Dictionary<String, ApprovalStat>();
            CountByApprovals["Declined"] = new ApprovalStat("Declined");
            CountByApprovals["Install"] = new ApprovalStat("Install");
            CountByApprovals["Uninstall"] = new ApprovalStat("Uninstall");
            CountByApprovals["NotApproved"] = new ApprovalStat("NotApproved");

            System.Xml.XmlReader ApprovalConfig = System.Xml.XmlReader.Create(DownloadedFilePath);
            bool readerAdvanced = false;

            // ReadNode in the non-declined branch consumes the whole Patch element and leaves the
            // reader on the node after it. readerAdvanced skips the next Read, so that node,
            // possibly the next Patch, is examined instead of passed over.
            while (readerAdvanced || ApprovalConfig.Read())
            {
                readerAdvanced = false;
                dnPatchId = null;
                if ((ApprovalConfig.NodeType == System.Xml.XmlNodeType.Element) && (ApprovalConfig.Name.Equals("Patch",StringComparison.OrdinalIgnoreCase)))
                {
                    T_Config SinglePatch = new T_Config();
                    List<T_Config> PatchApprovalList = new List<T_Config>();
                   
                    // Attributes are taken by position, not by name. Index 0 must exist and holds
                    // the GUID; index 1, if present, declines the patch when it equals true in any
                    // case.
                    dnPatchId = ApprovalConfig.GetAttribute(0);
                    SinglePatch.key1 = dnPatchId;

                    if ((ApprovalConfig.AttributeCount > 1) && ApprovalConfig.GetAttribute(1).Equals("true",StringComparison.OrdinalIgnoreCase))
                    {
                        // Lowercase declined still matches the case-insensitive check in
                        // ExecuteSingle. The reader stays on the Patch start tag here, so later
                        // Reads walk into its Group children, which the loop ignores.
                        SinglePatch.values = new string[] { "declined" };
                        WsusCommandsManager.Logger.Info(String.Format("PatchID:{0},Declined/n", dnPatchId));
                    }
                    else 
                    {
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("ParseXMLandGenerateTConfig: PatchID:{0}", dnPatchId);
                        }
                       
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                        System.Xml.XmlNode node = doc.ReadNode(ApprovalConfig);
                        readerAdvanced = true;
                        foreach (System.Xml.XmlNode GroupNode in node.ChildNodes)
                        {
                            if ((GroupNode.NodeType == System.Xml.XmlNodeType.Element) && GroupNode.Name.Equals("Group", StringComparison.OrdinalIgnoreCase))
                            {
                                T_Config SinglePatchGroupApproval = new T_Config();
                                // There are always two slots, approval then deadline, and an
                                // absent attribute leaves its slot null.
                                String[] approvalString = new string[2];
                                
                                System.Xml.XmlAttributeCollection node_attributes = GroupNode.Attributes;
                                foreach (System.Xml.XmlAttribute ai in node_attributes)
                                {
                                    // Attribute names are compared case-insensitively through
                                    // ToLower, and attributes with any other name are ignored.
                                    switch (ai.Name.ToLower())
                                    {
                                        case "name":
                                            SinglePatchGroupApproval.key1 = ai.Value;
                                            break;
                                        case "name2":
                                            SinglePatchGroupApproval.key2 = ai.Value;
                                            break;
                                        case "approval":
                                            approvalString[0] = ai.Value;
                                            break;
                                        case "deadline":
                                            approvalString[1] = ai.Value;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                
                                SinglePatchGroupApproval.values = approvalString;
                                PatchApprovalList.Add(SinglePatchGroupApproval);

                                 
                            }
                        }
                    node = null;  
                    doc = null;                    
                    }

                    // A declined patch gets an empty group array, which ExecuteSingle never reads
                    // because values is set. errorMessage is overwritten by each patch, so it ends
                    // as the last one's.
                    SinglePatch.complexValues = PatchApprovalList.ToArray();
                    ExecuteSingle(out errorMessage, SinglePatch, CountByApprovals, ref TotalApprovals);
                    PatchApprovalList = null;
                    
                    if (WsusCommandsManager.Logger.IsDebugEnabled)
                    {
                        WsusCommandsManager.Logger.DebugFormat("ParseXMLandGenerateTConfig: PatchID:{0} Processed Successfully", dnPatchId);
                    }
                    
                }
            
            }            
            // Closing the reader releases the file before DeleteTConfigFile runs on it.
            ApprovalConfig.Close();

            // This uses the same cumulative counters ExecuteSingle has been reporting.
            // WSUSServerErrors is updated once more with whole-file totals, and the text is logged
            // at Info.
            int nrFailed = 0;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Total Approvals : " + TotalApprovals.ToString());
            WSUSServerErrors.Instance.StartUpdating();
            foreach (ApprovalStat stat in CountByApprovals.Values)
            {
                nrFailed += stat.CountFailed;
                sb.AppendLine(stat.ApprovalName + " Total = " + stat.CountApplied.ToString() + " Failed = " + stat.CountFailed.ToString());
                if (stat.CountFailed > 0)
                {
                    WSUSServerErrors.Instance.SetFailedApprovals(stat.ApprovalName, stat.CountFailed);
                }
            }
            WSUSServerErrors.Instance.StopUpdating(nrFailed > 0);
            sb.AppendLine("Total failed approvals = " + nrFailed.ToString());
            WsusCommandsManager.Logger.Info(sb.ToString());
        }


        /// <summary>
        /// Both deletes share one try, so an exception from the first skips the second. Errors are
        /// logged at Info and not rethrown.
        /// </summary>
        private void DeleteTConfigFile(string DownloadedFilePath, string DecompressedFilePath)
        {

            try
            {
                FileIOHelper.Delete(DownloadedFilePath);
                FileIOHelper.Delete(DecompressedFilePath);
            }
            catch (Exception e)
            {
                WsusCommandsManager.Logger.InfoFormat("File {0} delete failed after generating the T_Config. Exception : {1}", DownloadedFilePath, e);
            }
            
        }

        /// <summary>
        /// Writes the gzip content to the source path with every .gz removed, so
        /// C:\cache\approvals.xml.gz becomes C:\cache\approvals.xml. It copies 4096-byte chunks
        /// until Read returns 0, and returns true only when the copy finishes. Any exception is
        /// logged and gives false.
        /// </summary>
        private bool DecompressGz(String DownloadedFilePath, out string DecompressedFilePath)
        {
            bool retVal = false;
            DecompressedFilePath = null;

            try
            {
                using (System.IO.FileStream sourceFile = new System.IO.FileStream(DownloadedFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.Compression.GZipStream GunzipApproval = new System.IO.Compression.GZipStream(sourceFile, System.IO.Compression.CompressionMode.Decompress))
                    {
                        DecompressedFilePath = DownloadedFilePath.Replace(".gz", "");
                        using (System.IO.FileStream targetFile = new System.IO.FileStream(DecompressedFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            byte[] buffer = new byte[4096];
                            int read;
                            while ((read = GunzipApproval.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                targetFile.Write(buffer, 0, read);
                            }

                        }
                        retVal = true;
                    } 
                }
            }
            catch (Exception e)
            {
                WsusCommandsManager.Logger.ErrorFormat("File {0} decompress failed.Exception : {1}", DownloadedFilePath, e);
            }

            return retVal;
        }

        #endregion
    }
        
}
