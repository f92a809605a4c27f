/*
 * Keeps the on-disk patch approval list in step with approval commands from the server and tells
 * listeners what changed. ProcessApprovals wraps the command array and hands it to
 * UpdatePatchApprovals. That method looks each patch ID up in archived metadata from
 * ThirdPartyMngr and applies the install, uninstall, decline and not-approved lists to the
 * approvals loaded from file. It then writes them back and raises events. Version,
 * CurrentApprovals and each update lock ApprovalsPadlock, so their file accesses do not
 * interleave. One instance exists, reached through Instance.
 */
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.serverproxy;
using log4net.Layout;
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    public partial class ApprovalsMngr : Mngr
    {
        /// <summary>
        /// Created once when the type is first used; the private constructor loads the current
        /// install count at that point.
        /// </summary>
        static readonly ApprovalsMngr Object = new ApprovalsMngr();
        public delegate void InstallCountChangedHandler(object sender, int approvalCount);
        public delegate void ImmediateInstallHandler(object sender);
        public delegate void PatchDeclinedHandler(object sender);
        /// <summary>
        /// All three events are raised inside UpdatePatchApprovals while the approvals lock is
        /// held, so handlers run on the updating thread before the lock is released.
        /// </summary>
        public event InstallCountChangedHandler InstallCountChanged;
        public event ImmediateInstallHandler ImmediateInstall;
        public event PatchDeclinedHandler PatchDeclined;
        readonly AgentLog _logger;
        /// <summary>
        /// Cached count of install approvals, seeded by the constructor and afterwards changed only
        /// through the CurrentInstallCount setter.
        /// </summary>
        int _approvalsCount;
        bool _installSchedule;

        public static ApprovalsMngr Instance
        {
            get { return Object; }
        }

        /// <summary>
        /// Returns null when the approvals file is missing or fails to deserialize; a
        /// deserialization failure is also logged.
        /// </summary>
        public string Version
        {
            get
            {
                lock (ApprovalsPadlock)
                {
                    if (File.Exists(Approvals.PatchApprovalFile))
                    {
                        try
                        {
                            Approvals approvals = Approvals.DeserializeFromFile();
                            return approvals.Version;
                        }
                        catch (Exception ex)
                        {
                            if (_logger.IsErrorEnabled)
                                _logger.ErrorFormat("Version => {0}", ex);
                        }
                    }
                    return null;
                }
            }
        }

        public bool InstallSchedule
        {
            get { return _installSchedule; }
            set { _installSchedule = value; }
        }

        public int CurrentInstallCount
        {
            get { return _approvalsCount; }
            private set
            {
                // Only a real change raises InstallCountChanged; setting the same value again, for
                // example 3 to 3, stays silent.
                if (value != _approvalsCount)
                {
                    _approvalsCount = value;
                    if (InstallCountChanged != null)
                        InstallCountChanged(this, _approvalsCount);
                }
            }
        }

        /// <summary>
        /// A missing or undeserializable file yields a new Approvals, so a bad file does not reach
        /// callers as an exception.
        /// </summary>
        public Approvals CurrentApprovals()
        {
            lock (ApprovalsPadlock)
            {
                Approvals approvals;
                if (File.Exists(Approvals.PatchApprovalFile))
                {
                    try
                    {
                        approvals = Approvals.DeserializeFromFile();
                        return approvals;
                    }
                    catch (Exception ex)
                    {
                        if (_logger.IsErrorEnabled)
                            _logger.ErrorFormat("CurrentApprovals => {0}", ex);
                        approvals = new Approvals();
                        return approvals;
                    }
                }
                approvals = new Approvals();
                return approvals;
            }
        }
        /// <summary>
        /// Every exception from parsing or applying the commands is logged and swallowed here, so
        /// the caller never sees a failure.
        /// </summary>
        public void ProcessApprovals(T_Config[] cmdList)
        {
            try
            {
                ServerConfigCmd dravovikApprovals = new ServerConfigCmd(cmdList);
                UpdatePatchApprovals(dravovikApprovals);
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                    _logger.ErrorFormat("ProcessApprovals => {0}", ex);
            }
        }

        /// <summary>
        /// The private constructor leaves Instance as the only way in. The count is written
        /// straight into the field, so no InstallCountChanged event fires at startup.
        /// </summary>
        private ApprovalsMngr()
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof(ApprovalsMngr)));
            _logger.SetRegularLayout(new PatternLayout("[%thread] %d %-5p %m%n"));
            _logger.SetTraceLayout(new PatternLayout("[%thread] %d <<*>> %m%n"));
            _logger.Trace("<---------------------------- ApprovalManager Started ------------------------->");

            Approvals approvals = CurrentApprovals();
            _approvalsCount = approvals.InstallCount();
        }

        private void UpdatePatchApprovals(ServerConfigCmd dravovikApprovals)
        {
            // With all six lists empty there is nothing to apply, and returning here skips the
            // metadata read, the file rewrite and every event.
            if (dravovikApprovals.GetInstallCount() == 0
                && dravovikApprovals.GetInstallImmediateCount() == 0
                && dravovikApprovals.GetUninstallCount() == 0
                && dravovikApprovals.GetUninstallImmediateCount() == 0
                && dravovikApprovals.GetDeclineCount() == 0
                && dravovikApprovals.GetNotApprovedCount() == 0)
            {
                return;
            }

            SortedList<String, Metadata> archivedUpdates;
            try
            {
                // If the archived metadata cannot be read, the whole update is dropped, leaving
                // the file and counts unchanged.
                archivedUpdates = ThirdPartyMngr.Instance.ReadPatchMetadata();
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                    _logger.ErrorFormat("UpdatePatchApprovals => Exception reading archieved update list. {0}", ex);
                return;
            }

            // Before each item is traced, its nested items get the patch title; IDs absent from
            // the metadata instead get a marker text and Info2 set to Rejected.
            foreach (ConfigItem i in dravovikApprovals.CommandList)
            {
                if (i.ComplexValues != null && i.ComplexValues.Count > 0)
                {
                    foreach (ConfigItem j in i.ComplexValues)
                    {
                        if (archivedUpdates.Keys.Contains(j.Key1))
                        {
                            j.Info1 = archivedUpdates[j.Key1].Title;
                        }
                        else
                        {
                            j.Info1 = "PATCH ID NOT LOCATED IN ARCHIVED METADATA";
                            j.Info2 = Rejected;
                        }
                    }
                }

                _logger.TraceFormat("\n--------------------------------------- Approvals Received from N-Central ---------------------------------------{0}"
                                   + "\n----------------------------------------------------------------------------------------------------------------", i);
            }

            // Load, modify and save share one lock, so another update, Version or CurrentApprovals
            // waits until the file has been written.
            lock (ApprovalsPadlock)
            {
                // Set to true if any install or uninstall AddOrUpdate call returns true; the
                // decline and not-approved results are ignored and never trigger ImmediateInstall.
                bool immediateChanges = false;
                Approvals approvals = null;
                if (File.Exists(Approvals.PatchApprovalFile))
                {
                    try
                    {
                        approvals = Approvals.DeserializeFromFile();
                    }
                    catch (Exception ex)
                    {
                        if (_logger.IsErrorEnabled)
                            _logger.ErrorFormat("UpdatePatchApprovals => {0}", ex);
                    }
                }

                // A missing or unreadable file means the commands are applied to a new Approvals
                // instead of aborting.
                if (approvals == null)
                {
                    approvals = new Approvals();
                }

                // Captured before any change so the later comparison catches a change in either
                // direction, for example 2 before and 3 after a new decline.
                int oldDeclineCount = approvals.DeclinedCount();

                //Process install approvals
                List<string> commands = dravovikApprovals.GetInstall();
                // The lists are applied in a fixed order: install, immediate install, uninstall,
                // immediate uninstall, decline, not approved. A GUID in several lists reaches
                // AddOrUpdate once per list in that order. GUIDs absent from the metadata are
                // skipped without logging.
                foreach (string guid in commands)
                {
                    if (archivedUpdates.ContainsKey(guid))
                    {
                        immediateChanges |= approvals.AddOrUpdate(archivedUpdates[guid], Install);
                    }
                }

                List<string> immediatecommands = dravovikApprovals.GetInstallImmediate();
                foreach (string guid in immediatecommands)
                {
                    if (archivedUpdates.ContainsKey(guid))
                    {
                        immediateChanges |= approvals.AddOrUpdate(archivedUpdates[guid], Install, true);
                    }
                }

                List<string> removecommands = dravovikApprovals.GetUninstall();
                foreach (string guid in removecommands)
                {
                    if (archivedUpdates.ContainsKey(guid))
                    {
                        immediateChanges |= approvals.AddOrUpdate(archivedUpdates[guid], Uninstall);
                    }
                }

                List<string> removeimmediatecommands = dravovikApprovals.GetUninstallImmediate();
                foreach (string guid in removeimmediatecommands)
                {
                    if (archivedUpdates.ContainsKey(guid))
                    {
                        immediateChanges |= approvals.AddOrUpdate(archivedUpdates[guid], Uninstall, true);
                    }
                }

                List<string> declinecommands = dravovikApprovals.GetDeclined();
                foreach (string guid in declinecommands)
                {
                    if (archivedUpdates.ContainsKey(guid))
                    {
                        approvals.AddOrUpdate(archivedUpdates[guid], Declined);
                    }
                }

                List<string> notapprovedcommands = dravovikApprovals.GetNotApproved();
                foreach (string guid in notapprovedcommands)
                {
                    if (archivedUpdates.ContainsKey(guid))
                    {
                        approvals.AddOrUpdate(archivedUpdates[guid], NotApproved);
                    }
                }

                string s = approvals.ToString();
                // When the approvals text is empty, a newline is inserted so the closing rule
                // still starts on its own line.
                _logger.TraceFormat("\n------------------------------------------ Updated Patch Approvals --------------------------------------------{0}{1}"
                                    + "---------------------------------------------------------------------------------------------------------------", s, s.Length > 0 ? "" : "\n");

                // A write failure is only logged; the count and events below still follow the
                // in-memory approvals, which then differ from the file.
                try
                {
                    //Write approvals to file
                    Approvals.SerializeToFile(approvals);
                }
                catch (Exception ex)
                {
                    if (_logger.IsErrorEnabled)
                        _logger.ErrorFormat("UpdatePatchApprovals => Exception writing PatchApprovals list to file. {0}", ex);
                }

                //Call on delegate to update status of approved updates
                CurrentInstallCount = approvals.InstallCount();
                // Fires on any change of the declined count, up or down, but not when the count
                // ends where it started.
                int newDeclineCount = approvals.DeclinedCount();
                if (newDeclineCount != oldDeclineCount)
                {
                    if (PatchDeclined != null)
                        PatchDeclined(this);
                }

                //call on delegate to update client
                if (immediateChanges)
                {
                    // Fires at most once per update, however many immediate changes occurred.
                    if (ImmediateInstall != null)
                        ImmediateInstall(this);
                }

            }
        }
    }
}
