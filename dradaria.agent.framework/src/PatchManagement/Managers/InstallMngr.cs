/*
 * Runs one patch pass at a time on a thread-pool thread. The singleton Instance queues
 * InstallWorkerThread, which takes the static Padlock and loads the approvals file under
 * ApprovalsPadlock. It installs and then uninstalls the approved patches, merges any entries added
 * to the file meanwhile, and writes the list back. Installation downloads packages from a cache
 * service or from the source, raises StartingInstall, then hands the approvals to the Microsoft,
 * driver, third-party and language-pack installers in that order. Whatever happens, the worker
 * deletes downloaded archives, raises InstallFinished and clears Busy and the immediate flag
 * before releasing the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.PatchManagement.Utilities;
using log4net;
using log4net.Layout;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    /// <summary>
    /// Singleton: the private constructor and the static Object field mean every caller shares one
    /// instance and one set of flags.
    /// </summary>
    public class InstallMngr : Mngr
    {
        #region Event Handlers

        /// <summary>
        /// Raised with no arguments once a pass ends, whether it succeeded, failed or found no
        /// approvals file.
        /// </summary>
        public delegate void InstallFinishedHandler();
        /// <summary>
        /// installCount is the number of patches selected for installation in the current mode, not
        /// the size of the whole approvals list.
        /// </summary>
        public delegate void StartingInstallHandler(object sender, int installCount);

        #endregion

        /// <summary>
        /// Cleared at the start of each pass and read in the final block only to log that a reboot
        /// is needed.
        /// </summary>
        private bool _rebootRequired;
        private bool _uninstallNeedsReboot;
        /// <summary>
        /// True makes the install and uninstall steps pick the "now" approval lists, and it is
        /// forwarded to each installer; it is only meaningful while the worker holds Padlock.
        /// </summary>
        private bool _immediateAction;

        #region Events

        public event InstallFinishedHandler InstallFinished;
        public event StartingInstallHandler StartingInstall;

        #endregion


        #region Initiators

        #region Synchronization object Initialization code

        /// <summary>
        /// Static initialisation builds the one instance when the type is first used; Lock
        /// serialises worker passes across all callers.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly InstallMngr Object = new InstallMngr();

        #endregion

#pragma warning disable 1591
        public static InstallMngr Instance { get { return Object; } }
        /// <summary>
        /// Exposed so other code can serialise with the install pass by locking the same object.
        /// </summary>
        public static object Padlock { get { return Lock; } }
#pragma warning restore 1591

        /// <summary>
        /// Busy is set inside the worker only after Padlock is acquired, so a queued pass still
        /// waiting on the lock is not yet reported as busy.
        /// </summary>
        public bool IsBusy { get { return Busy; } }

        #endregion

        #region Accessors

        public bool RebootRequired
        {
            get { return _rebootRequired; }
            set { _rebootRequired = value; }
        }

        public bool UninstallNeedsReboot
        {
            get { return _uninstallNeedsReboot; }
            set { _uninstallNeedsReboot = value; }
        }

        /// <summary>
        /// The immediate flag is passed to the worker, which stores it in a shared field when its
        /// pass starts and resets it to false when it ends.
        /// </summary>
        public void LaunchInstallThread(bool immediate)
        {
            // Returns at once; if a pass is already running, the new work item blocks on Padlock
            // and runs afterwards, so passes never overlap.
            ThreadPool.QueueUserWorkItem(InstallWorkerThread, immediate);
        }

        #endregion

        private readonly AgentLog _logger;
        public  AgentLog Logger { get { return _logger; } }

        /// <summary>
        /// Private so Instance is the only way in; sets one pattern layout for regular messages and
        /// another that marks trace lines with &lt;&lt;*&gt;&gt;.
        /// </summary>
        private InstallMngr()
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof(InstallMngr)));
            _logger.SetRegularLayout(new PatternLayout("[%thread] %d %-5p %m%n"));
            _logger.SetTraceLayout(new PatternLayout("[%thread] %d <<*>> %m%n"));
            _logger.Trace("<---------------------------- InstallManager Started ------------------------->");
        }

        private void InstallWorkerThread(object o)
        {
            lock (Padlock)
            {
                _immediateAction = (bool)o;
                // Stays null if the file is missing or unreadable; the finally block relies on
                // that to skip third-party archive cleanup.
                Approvals approvals = null;
                try
                {
                    Busy = true;
                    _rebootRequired = false;
                    _logger.TraceFormat("<-------------------------------- START ImmediateAction[{0}] ------------------------------->", _immediateAction);
                    // The file is read under ApprovalsPadlock, but that lock is released before
                    // installing, so other code may update the file during the long install steps.
                    lock (ApprovalsPadlock)
                    {
                        if (File.Exists(Approvals.PatchApprovalFile))
                        {
                            try
                            {
                                approvals = Approvals.DeserializeFromFile();
                            }
                            catch (Exception ex)
                            {
                                if (_logger.IsErrorEnabled)
                                {
                                    _logger.ErrorFormat(
                                        "InstallWorkerThread => Couldn't read PatchApprovals list. {0}",
                                        ex);
                                }
                                // Returning from inside the try still runs the finally block, so
                                // archive cleanup, InstallFinished and the Busy reset happen even
                                // when nothing could be installed.
                                return;
                            }
                        }
                        else
                        {
                            if (_logger.IsErrorEnabled)
                            {
                                _logger.ErrorFormat("InstallWorkerThread => PatchApprovals file not found");
                            }
                            return;
                        }
                    }

                    // Installs run before uninstalls; both update CurrentState on the same
                    // in-memory Metric objects that are written back below.
                    InstallPatches(ref approvals);
                    UninstallPatches(ref approvals);

                    // Re-reads the file and appends entries whose Guid is not in memory before
                    // writing, so approvals added while the lock was released are kept instead of
                    // overwritten; a failure here is logged and the pass still finishes normally.
                    lock (ApprovalsPadlock)
                    {
                        try
                        {
                            SyncApprovals(ref approvals);
                            Approvals.SerializeToFile(approvals);
                        }
                        catch (Exception ex)
                        {
                            if (_logger.IsErrorEnabled)
                            {
                                _logger.ErrorFormat("InstallWorkerThread => Couldn't write PatchApprovals list. {0}", ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the install or uninstall steps lands here, so the list is
                    // not written back, but the finally block still runs.
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("InstallWorkerThread => {0}", ex);
                    }
                }
                finally
                {
                    // index is shared by both deletion loops so the header is logged once and
                    // numbering continues; for example, two archive files and one third-party file
                    // are logged as [1], [2], [3].
                    int index = 0;
                    DirectoryInfo dir = new DirectoryInfo(PatchArchiveDir);
                    if (dir.Exists)
                    {
                        // A file that cannot be deleted is logged and skipped, and the loop goes
                        // on with the rest.
                        foreach (FileInfo file in dir.GetFiles())
                        {
                            if (index == 0)
                            {
                                _logger.Trace("Deleting downloaded patch files");
                            }
                            index++;
                            try
                            {
                                file.Delete();
                                _logger.TraceFormat("[{0}] Deleted {1}", index, file.FullName);
                            }
                            catch (Exception ex)
                            {
                                if (_logger.IsErrorEnabled)
                                {
                                    _logger.ErrorFormat("InstallWorkerThread => Couldn't delete {0}. {1}", file.FullName, ex);
                                }
                            }
                        }
                    }

                    if (approvals != null)
                    {
                        // Third-party archive names come from the approvals list and are joined to
                        // ApplicationUpdaterDir by plain string concatenation, so that directory
                        // value has to end with a separator.
                        var thirdPartyFileNames = approvals.ThirdPartyArchiveFiles();
                        foreach (var archiveFile in thirdPartyFileNames)
                        {
                            if (File.Exists(ApplicationUpdaterDir + archiveFile))
                            {
                                if (index == 0)
                                {
                                    _logger.Trace("Deleting downloaded patch files");
                                }
                                index++;
                                try
                                {
                                    File.Delete(ApplicationUpdaterDir + archiveFile);
                                    _logger.TraceFormat("[{0}] Deleted {1}", index, ApplicationUpdaterDir + archiveFile);
                                }
                                catch (Exception ex)
                                {
                                    if (_logger.IsErrorEnabled)
                                    {
                                        _logger.ErrorFormat("InstallWorkerThread => Couldn't delete {0}. {1}", ApplicationUpdaterDir + archiveFile, ex);
                                    }
                                }
                            }
                        }
                    }

                    if (_rebootRequired)
                    {
                        _logger.Trace("Reboot is needed");
                    }

                    // Handlers run on this worker thread while Padlock is still held and before
                    // Busy is cleared, so a handler sees IsBusy as true and must not wait for
                    // another pass.
                    if (InstallFinished != null)
                    {
                        InstallFinished();
                    }

                    Busy = false;
                    _immediateAction = false;
                    _logger.Trace("<------------------------------------------- END -------------------------------------------->");
                }
            }
        }


        /// <summary>
        /// Merges by Guid: each file entry whose Guid matches none in memory is appended to the
        /// in-memory list. For example, file A,B,C and memory A,B gives memory A,B,C and a logged
        /// delta of 1. Entries already in memory keep their install-time state, and the file copies
        /// of matching entries are discarded.
        /// </summary>
        private void SyncApprovals(ref Approvals patchApprovals)
        {
            // The caller holds ApprovalsPadlock here; a read failure propagates to the caller's
            // catch, and the write is then skipped.
            Approvals approvalsFromFile = Approvals.DeserializeFromFile();

            _logger.TraceFormat("Syncing Approvals");

            int approvalsFromFileCount = approvalsFromFile.ApprovalsList.Count;
            int patchApprovalsCount = patchApprovals.ApprovalsList.Count;
            _logger.TraceFormat("Current Approvals count:{0}", approvalsFromFileCount);
            _logger.TraceFormat("IntallTime Approvals count:{0}", patchApprovalsCount);
            if (approvalsFromFileCount != patchApprovalsCount)
            {
                _logger.TraceFormat("There is a delta between InstallTime Approvals & Current Approvals count:{0}", approvalsFromFileCount - patchApprovalsCount);
            }

            bool doSkip = false;
            foreach (Metric metricInFile in approvalsFromFile.ApprovalsList)
            {
                foreach (Metric metricInMemory in patchApprovals.ApprovalsList)
                {
                    if (metricInFile.Guid == metricInMemory.Guid)
                    {
                        doSkip = true;
                        break;
                    }
                }

                // doSkip is reset before moving on so the next file entry starts out unmatched.
                if (doSkip)
                {
                    doSkip = false;
                    continue;
                }

                // Add the new patch items from file to memory, so the whole memory patch list gets serialized
                patchApprovals.ApprovalsList.Add(metricInFile);

                _logger.TraceFormat("Added following patch:Title:{0},Kbid:{1},Guid:{2}", metricInFile.Title, metricInFile.Kbid, metricInFile.Guid);
            }

        }

        /// <summary>
        /// Chooses the install-now or scheduled install list by the pass mode; an empty list
        /// returns before any download, event or installer call.
        /// </summary>
        private void InstallPatches(ref Approvals approvals)
        {
            List<Metric> installList = _immediateAction ? approvals.InstallNowApprovals() : approvals.InstallApprovals();
            if (installList.Count <= 0)
            {
                return;
            }

            _logger.TraceFormat("Installing following patches");
            int index = 0;
            foreach (Metric installMetric in installList)
            {
                _logger.TraceFormat("({0}) {1} Error[{2}]",
                    ++index,
                    installMetric.ToString(),
                    installMetric.Error);
            }

            // A non-null cache service means packages are submitted to it and downloaded from it;
            // otherwise they are downloaded from the source directly.
            NUSClientPublic.IUpdateService cache = CacheMonitor.Instance.GetCache();
            if (cache != null)
            {
                SubmitToCache(cache, installList);
                DownloadFromCache(cache, installList);
            }
            else
            {
                DownloadFromSource(installList);
            }

            // StartingInstall fires after downloads finish and before the first installer runs.
            if (StartingInstall != null)
            {
                StartingInstall(this, installList.Count);
            }

            #region Install Microsoft Software Patches

            // Each installer below receives the whole approvals list and the pass mode; software,
            // driver, third-party and language-pack patches are processed in that order.
            _logger.TraceFormat("************************ Start Installing Microsoft Software Patches ************************");
            /************* Added Microsoft Software Patches ***********/
            InstallUtil.Instance.BatchInstall(_immediateAction, approvals.ApprovalsList, false);
            _logger.TraceFormat("************************ End Installing Microsoft Software Patches **************************\n");
            /*********************************************************/
            #endregion

            #region Install Microsoft Driver Patches

            _logger.TraceFormat("************************* Start Installing Microsoft Driver Patches *************************");
            /******************* Added Drivers ***********************/
            InstallUtil.Instance.BatchInstall(_immediateAction, approvals.ApprovalsList, true);
            _logger.TraceFormat("************************* End Installing Microsoft Driver Patches ***************************\n");
            /*********************************************************/
            #endregion

            #region Install Third party & Bundled Patches

            _logger.TraceFormat("*************************** Start Installing Third Party Patches ****************************");
            /*** Added Third Party Applications / Bundled Software ***/
            ThirdPartyMngr.Instance.InstallPatches(approvals.ApprovalsList, _immediateAction);
            _logger.TraceFormat("*************************** End Installing Third Party Patches ******************************\n");
            /*********************************************************/
            #endregion

            #region Language Pack Support
            _logger.TraceFormat("*************** Start Installing Microsoft Language Pack Patches (Window 7) *****************");
            /*** Langauge Pack Installation ***/
            InstallUtil.Instance.BatchInstallLanguagePack(_immediateAction, approvals.ApprovalsList);
            _logger.TraceFormat("*************** End Installing Microsoft Language Pack Patches (Window 7) *******************\n");
            #endregion

            // A Metric is Deployed when its Error is null or empty after all installers have run,
            // and Failed otherwise; this state is what gets written back to the file.
            foreach (Metric metric in installList)
            {
                metric.CurrentState = string.IsNullOrEmpty(metric.Error) ? Metric.State.Deployed : Metric.State.Failed;
            }
        }

        /// <summary>
        /// Mirrors InstallPatches for removals. It picks the uninstall-now or scheduled list and
        /// returns early if that list is empty. It then runs the Microsoft and third-party
        /// uninstallers on that list only, with no download step and no StartingInstall event.
        /// </summary>
        private void UninstallPatches(ref Approvals approvals)
        {
            List<Metric> uninstallList = _immediateAction ? approvals.UninstallNowApprovals() : approvals.UninstallApprovals();
            if (uninstallList.Count <= 0)
            {
                return;
            }

            _logger.TraceFormat("Uninstalling following patches");
            int index = 0;
            foreach (Metric uninstallMetric in uninstallList)
            {
                // Arguments are evaluated left to right, so index is already incremented when
                // compared with the count; with three entries only the third line gets a trailing
                // newline.
                _logger.TraceFormat("({0}) {1} Error[{2}]{3}",
                    ++index,
                    uninstallMetric.ToString(),
                    uninstallMetric.Error, index == uninstallList.Count ? "\n" : "");
            }

            #region Uninstall Microsoft Patches

            _logger.TraceFormat("************************** Start Uninstalling Microsoft Patches *****************************");
            /******************** Uninstalling Patches ***********************/
            InstallUtil.Instance.Uninstall(_immediateAction, uninstallList);
            _logger.TraceFormat("************************** End Uninstalling Microsoft Patches *******************************\n");
            /*************************************************************/
            #endregion

            #region Uninstall Third Party Patches

            _logger.TraceFormat("************************** Start Uninstalling Third Party Patches ***************************");
            /*********** Uninstalling Third Party Applications ***********/
            ThirdPartyMngr.Instance.UninstallPatches(uninstallList, _immediateAction);
            _logger.TraceFormat("*************************** End Uninstalling Third Party Patches ****************************\n");
            /*************************************************************/
            #endregion

            foreach (Metric uninstallMetric in uninstallList)
            {
                uninstallMetric.CurrentState = string.IsNullOrEmpty(uninstallMetric.Error) ? Metric.State.Deployed : Metric.State.Failed;
            }
        }
    }
}
