/*
 * Installs, uninstalls and downloads Windows patches for the agent, driving the Windows Update
 * Agent COM API for regular and driver updates and starting external installers for language packs
 * and uninstalls. BatchInstall checks that the wuauserv service is running, copies each approved
 * patch's archived files into the WUA cache, runs one quiet installation for the whole batch and
 * writes a per-update error back onto the matching Metric. Uninstall resolves a wusa or spuninst
 * command line from the KB number, or an lpksetup command for language packs, then reads the Setup
 * event log for the outcome. Every method reports failure through Metric.Error and the log instead
 * of throwing. The static update session and searcher are created on the first update search and
 * reused by the download and install steps that follow.
 */
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;
using PatchErrorCode;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using WUApiLib;

namespace dradaria.agent.framework.PatchManagement.Utilities
{
    public partial class InstallUtil
    {
        //Windows service ids
        private const string ServiceIdWindowsUpdate = "9482f4b4-e343-43b6-b170-9a65bc822c77";
        private const string ServiceIdMicrosoftUpdate = "7971f918-a847-4430-9279-4a52d1efe18d";

        //Windows 7 language pack category
        private const string Window7LanguagePack = "6d76a2a5-81fe-4829-b268-6eb307e40ef3";

        /// <summary>
        /// Shared WUA session, created lazily by SetupOnlineSearch on the first SearchForUpdate
        /// call. The downloader in the prepare methods and the installer in InstallUpdates both
        /// come from this session, so a search must run first; BatchInstall meets that because it
        /// returns before installing when no update was added to the collection.
        /// </summary>
        private static UpdateSession _updateSession;
        private static IUpdateSearcher _updateSearcher;

        /// <summary>
        /// Turns per-update HRESULTs into readable text in ProcessInstallResult; one instance lives
        /// for the life of the singleton.
        /// </summary>
        private readonly WuaErrorCodes _wuaErrorCodes;
        /// <summary>
        /// The only instance, built once during type initialization through the private
        /// constructor; callers reach it through Instance.
        /// </summary>
        private static readonly InstallUtil Object = new InstallUtil();
        public static InstallUtil Instance
        {
            get { return Object; }
        }

        #region Batch
        /// <summary>
        /// Installs one batch of either drivers or software, never both, in a single WUA
        /// installation call. The flow is service check, then collection building (which records
        /// per-metric errors for anything left out), then install, then writing each update's
        /// result onto its metric. An empty collection ends the run with the prepare-stage errors
        /// as the only outcome.
        /// </summary>
        public void BatchInstall(bool immediateAction, List<Metric> pendingUpdates, bool isDrivers)
        {
            // When the service can't be brought up, every metric in the list gets the error,
            // including ones the filters below would have skipped.
            if (!IsWuaRunning())
            {
                foreach (var pendingUpdate in pendingUpdates)
                {
                    pendingUpdate.Error = "Failed to install patch. Windows Update Service couldn't be started";
                }
                return;
            }

            var updates = new UpdateCollection();
            PrepareUpdateCollection(ref pendingUpdates, ref updates, isDrivers, immediateAction);
            if (updates.Count == 0)
            {
                return;
            }

            // Filled by InstallUpdates; left null when the installer could not be created or
            // Install threw, in which case InstallUpdates has already written the error to every
            // metric.
            IInstallationResult installationResult = null;
            if (!InstallUpdates(ref pendingUpdates, ref updates, ref installationResult))
            {
                return;
            }

            // Maps each installed update back to its metric by UpdateID, so the order of updates
            // and pendingUpdates doesn't need to match.
            ProcessInstallResult(ref pendingUpdates, ref updates, ref installationResult);
        }

        /// <summary>
        /// Installs the metrics flagged IsLanguagePack by running their archived installer
        /// directly, bypassing WUA. The flag is set by PrepareUpdateCollectionSoftware when the WUA
        /// search identifies a language pack, so a software BatchInstall over the same metrics is
        /// what marks them. The out variables are reused across iterations and reset by
        /// PrepareLanguagePack each time.
        /// </summary>
        public void BatchInstallLanguagePack(bool immediateAction, List<Metric> pendingUpdates)
        {
            string exe;
            string error;
            foreach (var pendingUpdate in pendingUpdates)
            {
                // Same eligibility rules as PrepareUpdateCollection: skip finished work, anything
                // not approved for install, and third-party patches.
                if (pendingUpdate.CurrentState == Metric.State.Complete ||
                    pendingUpdate.Approval != Mngr.Install ||
                    pendingUpdate.IsThirdParty)
                {
                    continue;
                }

                // An immediate run leaves scheduled metrics for their scheduled run.
                if (immediateAction && pendingUpdate.CurrentState == Metric.State.OnSchedule)
                {
                    continue;
                }

                if (!pendingUpdate.IsLanguagePack)
                {
                    continue;
                }

                InstallMngr.Instance.Logger.TraceFormat("Title[{0}] Guid[{1}] Revision[{2}]", pendingUpdate.Title, pendingUpdate.Guid, pendingUpdate.Revision);
                // An empty exe means preparation failed; the metric keeps its state, so it is
                // picked up again on a later run.
                PrepareLanguagePack(pendingUpdate, out exe, out error);
                if (string.IsNullOrEmpty(exe))
                {
                    pendingUpdate.Error = error;
                    continue;
                }

                // The metric is marked Complete whether the installer succeeded or not, so a
                // failed language pack isn't retried automatically; Error carries the outcome,
                // with an empty string meaning success.
                pendingUpdate.Error = (InstallLanguagePack(exe)) ? string.Empty : "Failed to install language pack";
                pendingUpdate.CurrentState = Metric.State.Complete;
            }
        }
        #endregion Batch

        /// <summary>
        /// Uninstalls Windows patches unless the OS version is one where IsUninstallSupported
        /// refuses. In that case every metric in the list gets the error text with the OS version
        /// string appended.
        /// </summary>
        public void Uninstall(bool immediateAction, List<Metric> pendingUpdates)
        {
            if (!IsUninstallSupported())
            {
                var osVersion = Environment.OSVersion.ToString();
                foreach (var pendingUpdate in pendingUpdates)
                {
                    pendingUpdate.Error = "Uninstall is not supported on this platform " + osVersion;
                }
                if (InstallMngr.Instance.Logger.IsWarnEnabled) InstallMngr.Instance.Logger.WarnFormat("Uninstall is not unsupported on this platform[{0}]", osVersion);
                return;
            }

            // Filtering, command building and result handling for each metric all happen in the
            // helper.
            UninstallWindowsPatchesHelper(pendingUpdates, immediateAction);
        }

        public FileInfo Download(Uri uri, FileInfo fileInfo)
        {
            // The test is a substring match on the original string, not a check of Uri.Scheme.
            if (uri.OriginalString.Contains("ftp://"))
            {
                return FtpDownload(uri, fileInfo);
            }

            try
            {
                FileDownloader.Download(uri.OriginalString, fileInfo.FullName);
            }
            catch (Exception ex)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.Download => Couldn't download [{0}]. {1}", fileInfo.FullName, ex);
            }

            // A new FileInfo is returned because FileInfo caches file state; a fresh instance
            // reports the file as it is after the download attempt.
            return new FileInfo(fileInfo.FullName);
        }

        #region Windows
        /// <summary>
        /// Private so that the static Object field is the only instance.
        /// </summary>
        private InstallUtil()
        {
            _wuaErrorCodes = new WuaErrorCodes();
        }

        /// <summary>
        /// Builds the WUA collection for BatchInstall from the metrics that pass the filters and
        /// have every archived file on disk. Each rejected metric gets an Error but keeps its
        /// state, so it is reconsidered on the next run. The real work of finding the update and
        /// caching its files is delegated to the driver or software variant.
        /// </summary>
        private void PrepareUpdateCollection(ref List<Metric> pendingUpdates, ref UpdateCollection collection, bool isDrivers, bool immediateAction)
        {
            foreach (var pendingUpdate in pendingUpdates)
            {
                if (pendingUpdate.CurrentState == Metric.State.Complete ||
                    pendingUpdate.Approval != Mngr.Install ||
                    pendingUpdate.IsThirdParty)
                {
                    continue;
                }

                // Example: with immediateAction true, an OnSchedule metric is skipped here and
                // left untouched, with no error written.
                if (immediateAction && pendingUpdate.CurrentState == Metric.State.OnSchedule)
                {
                    continue;
                }

                // The isDrivers flag picks which metric type the batch takes; a metric of any
                // other type is skipped silently.
                if (isDrivers)
                {
                    if (pendingUpdate.Type != Mngr.TypeDriver)
                    {
                        continue;
                    }
                }
                else
                {
                    if (pendingUpdate.Type != Mngr.TypeSoftware)
                    {
                        continue;
                    }
                }


                // A null file list is treated as missing install files. An empty list passes this
                // check and is later caught by the count comparisons in the prepare variants.
                if (pendingUpdate.IndexedFileInfo == null)
                {
                    pendingUpdate.Error = "Patch is missing install files";
                    continue;
                }

                var skip = false;
                // Every file entry is checked, with no early exit, so one log line is written for
                // each missing file.
                foreach (var ifi in pendingUpdate.IndexedFileInfo)
                {
                    // Entries without a download URL don't need a local archive and are not
                    // checked.
                    if (string.IsNullOrEmpty(ifi.DownloadUrl))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(ifi.ArchivePath))
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.Error("InstallUtil.PrepareUpdateCollection => Patch is missing isntall files");
                        skip = true;
                        pendingUpdate.Error = "Patch is missing install files";
                        continue;
                    }

                    var file = new FileInfo(ifi.ArchivePath);
                    if (!file.Exists)
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.PrepareUpdateCollection => File does not exist [{0}]", file.FullName);
                        skip = true;
                        pendingUpdate.Error = "Patch is missing install files";
                    }
                }

                // At least one file with a download URL had no archive path or no file on disk.
                if (skip)
                {
                    //bail out and try again on a future install. When we skip, server still needs the error.
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.PrepareUpdateCollection => Skipping patch [{0}] as it is missing archived files", pendingUpdate.Title);
                    continue;
                }

                if (isDrivers)
                {
                    PrepareUpdateCollectionDriver(pendingUpdate, ref collection);
                }
                else
                {
                    PrepareUpdateCollectionSoftware(pendingUpdate, ref collection);
                }
            }
        }

        /// <summary>
        /// Finds the update by UpdateID and revision, copies each archived file into the WUA cache
        /// for the matching bundled update, falls back to a WUA download if the cache is still
        /// incomplete, accepts the EULA and adds the update to the collection. Failures set
        /// pendingUpdate.Error and leave the update out of the collection.
        /// </summary>
        private void PrepareUpdateCollectionSoftware(Metric pendingUpdate, ref UpdateCollection collection)
        {
            var searchResult = SearchForUpdate(pendingUpdate.Title, pendingUpdate.Guid, pendingUpdate.Revision);
            if (searchResult == null)
            {
                pendingUpdate.Error = "Failed to find patch install information";
                return;
            }

            // SearchForUpdate already returns null unless the search succeeded with exactly one
            // match, so this branch covers the same conditions a second time with a more detailed
            // log line.
            if (searchResult.ResultCode != OperationResultCode.orcSucceeded || searchResult.Updates.Count != 1)
            {
                pendingUpdate.Error = "Failed to find patch install information";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Update [{0}] not found. ISearchResult[{1}] Count[{2}]\n", pendingUpdate.Title, searchResult.ResultCode.ToString(), searchResult.Updates.Count);
                return;
            }

            var update = (IUpdate2)searchResult.Updates[0];
            var ib = update.InstallationBehavior;

            var reboot = BehaviorToString(ib);
            InstallMngr.Instance.Logger.TraceFormat("Reboot[{0}] UserInput[{1}] FileCount[{2}]", reboot, ib.CanRequestUserInput, pendingUpdate.IndexedFileInfo.Count);

            // Language packs are only flagged here and not added to the collection;
            // BatchInstallLanguagePack installs them later from the archived file.
            if (IsLanguagePack(update))
            {
                pendingUpdate.IsLanguagePack = true;
                InstallMngr.Instance.Logger.TraceFormat("Skipping language pack patch\n");
                return;
            }

            // Sorting by Index lines file positions up with bundle positions: after sorting, the
            // file at list position i is copied for bundledUpdates[i]. Example: files with Index 1
            // and 0 become [0, 1], so bundledUpdates[0] gets the Index 0 archive.
            pendingUpdate.IndexedFileInfo.Sort(new IndexedFileInfo.ComparerByIndex());
            try
            {
                var bundledUpdates = update.BundledUpdates;
                // The pairing only works when there is one file per bundled update. Example: 3
                // bundled updates with 2 files gives the error "Patch needs 3 files but only 2
                // available".
                if (bundledUpdates.Count != pendingUpdate.IndexedFileInfo.Count)
                {
                    pendingUpdate.Error = "Patch needs " + bundledUpdates.Count + " files but only " + pendingUpdate.IndexedFileInfo.Count + " available";
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", pendingUpdate.Error);
                    return;
                }

                // Bundled updates without download content still take a position in the file list;
                // their paired file is simply not copied.
                for (var index = 0; index < bundledUpdates.Count; index++)
                {
                    var update4 = (IUpdate2)bundledUpdates[index];
                    var dcx = update4.DownloadContents;
                    if (dcx.Count > 0)
                    {
                        try
                        {
                            var fileNames = new StringCollection() { pendingUpdate.IndexedFileInfo[index].ArchivePath };
                            // A failed copy for one bundled update is only logged; the
                            // IsDownloaded check after the loop decides whether the update can
                            // still be used.
                            update4.CopyToCache(fileNames);

                            InstallMngr.Instance.Logger.TraceFormat("Index[{0}] ArchivePath[{1}]", pendingUpdate.IndexedFileInfo[index].Index, pendingUpdate.IndexedFileInfo[index].ArchivePath);
                        }
                        catch (Exception ex) //we don't know what error codes can occur here, let's catch everything
                        {
                            if (InstallMngr.Instance.Logger.IsWarnEnabled) InstallMngr.Instance.Logger.WarnFormat("CopyToCache failed. Index[{0}] ArchivePath[{1}] ErrorMessage[{2}]", pendingUpdate.IndexedFileInfo[index].Index, pendingUpdate.IndexedFileInfo[index].ArchivePath, ex.Message);
                        }
                    }
                    else
                    {
                        InstallMngr.Instance.Logger.TraceFormat("Index[{0}] No download content", pendingUpdate.IndexedFileInfo[index].Index);
                    }
                }

                // IsDownloaded stays false until every bundled update has its content. The
                // fallback then asks WUA to fetch the content itself through the session's
                // downloader.
                if (!update.IsDownloaded)
                {
                    if (InstallMngr.Instance.Logger.IsWarnEnabled) InstallMngr.Instance.Logger.WarnFormat("Failed to copy install files to wua's cache. Retrying with wua download api");
                    var updatesToDownload = new UpdateCollection { update } as UpdateCollection;
                    var downloader = _updateSession.CreateUpdateDownloader();
                    downloader.Updates = updatesToDownload;
                    downloader.Download();
                }

                // A quiet install can't show the EULA prompt, so the EULA is accepted before the
                // update is queued.
                if (update.IsDownloaded)
                {
                    if (!update.EulaAccepted)
                    {
                        update.AcceptEula();
                    }

                    collection.Add(update);
                    InstallMngr.Instance.Logger.TraceFormat("Copied install files to wua's cache\n");
                }
                else
                {
                    pendingUpdate.Error = "Failed to copy install files to wua's cache";
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", pendingUpdate.Error);
                }
            }
            catch (COMException cex)
            {
                // COM failures, for example from BundledUpdates or Download, are made readable
                // through ErrorHandler before they are stored on the metric.
                var error = "Failed to copy files to wua cache. COMException: " + ComErrorToString(cex);
                pendingUpdate.Error = error;
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.PrepareUpdateCollectionSoftware => CopyToCache failed. {0}\n", error);
            }
            catch (Exception e)
            {
                var error = "Failed to copy files to wua cache. Exception: " + e.Message;
                pendingUpdate.Error = error;
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.PrepareUpdateCollectionSoftware => CopyToCache failed. {0}\n", error);
            }
        }

        /// <summary>
        /// Driver counterpart of PrepareUpdateCollectionSoftware. The driver update is cached as a
        /// whole: all archived files go to one CopyToCache call, and the file count is compared
        /// with the driver's DownloadContents instead of bundled updates. Unlike the software path,
        /// a driver whose install can ask for user input is rejected.
        /// </summary>
        private void PrepareUpdateCollectionDriver(Metric pendingUpdate, ref UpdateCollection collection)
        {
            var searchResult = SearchForUpdate(pendingUpdate.Title, pendingUpdate.Guid, pendingUpdate.Revision);
            if (searchResult == null)
            {
                pendingUpdate.Error = "Failed to find patch install information";
                return;
            }

            if (searchResult.ResultCode != OperationResultCode.orcSucceeded || searchResult.Updates.Count != 1)
            {
                pendingUpdate.Error = "Failed to find patch install information";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Update[{0}] not found. ISearchResult[{1}] Count[{2}]\n", pendingUpdate.Title, searchResult.ResultCode.ToString(), searchResult.Updates.Count);
                return;
            }

            var update = (IUpdate2)searchResult.Updates[0];
            // The cast throws InvalidCastException if the update found is not a driver update, and
            // no handler surrounds it at this point.
            var drivUpdate2 = (IWindowsDriverUpdate2)update;
            var ib = drivUpdate2.InstallationBehavior;

            var reboot = BehaviorToString(ib);
            InstallMngr.Instance.Logger.TraceFormat("Reboot[{0}] UserInput[{1}] FileCount[{2}]", reboot, ib.CanRequestUserInput, pendingUpdate.IndexedFileInfo.Count);

            // Drivers that can request user input are rejected because the installer runs with
            // ForceQuiet.
            if (ib.CanRequestUserInput)
            {
                pendingUpdate.Error = "Install needs user input";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Skipping update [{0}]. Install needs user input\n", pendingUpdate.Title);
                return;
            }

            pendingUpdate.IndexedFileInfo.Sort(new IndexedFileInfo.ComparerByIndex());
            // The files are collected in sorted Index order, matching the order in which
            // CopyToCache receives them.
            var fileNames = new StringCollection();
            foreach (var ifi in pendingUpdate.IndexedFileInfo)
            {
                InstallMngr.Instance.Logger.TraceFormat("Index[{0}] ArchivePath[{1}]", ifi.Index, ifi.ArchivePath);
                fileNames.Add(ifi.ArchivePath);
            }

            try
            {
                var dcx = drivUpdate2.DownloadContents;
                // Example: two download contents with three archived files gives "Patch needs 2
                // files but only 3 available", and the driver is not cached.
                if (dcx.Count != pendingUpdate.IndexedFileInfo.Count)
                {
                    pendingUpdate.Error = "Patch needs " + dcx.Count + " files but only " + pendingUpdate.IndexedFileInfo.Count + " available";
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", pendingUpdate.Error);
                    return;
                }

                // One call copies every file; any COM failure here lands in the catch blocks
                // below, not in the download fallback.
                drivUpdate2.CopyToCache(fileNames);
                if (!drivUpdate2.IsDownloaded)
                {
                    if (InstallMngr.Instance.Logger.IsWarnEnabled) InstallMngr.Instance.Logger.WarnFormat("Failed to copy install files to wua's cache. Retrying with wua download api");
                    var updatesToDownload = new UpdateCollection { drivUpdate2 } as UpdateCollection;
                    var downloader = _updateSession.CreateUpdateDownloader();
                    downloader.Updates = updatesToDownload;
                    downloader.Download();
                }

                // Only a fully cached driver with an accepted EULA is added to the install
                // collection.
                if (drivUpdate2.IsDownloaded)
                {
                    if (!drivUpdate2.EulaAccepted)
                    {
                        drivUpdate2.AcceptEula();
                    }

                    collection.Add(drivUpdate2);
                    InstallMngr.Instance.Logger.TraceFormat("Copied install files to wua's cache\n");
                }
                else
                {
                    pendingUpdate.Error = "Failed to copy install files to wua's cache";
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", pendingUpdate.Error);
                }
            }
            catch (COMException cex)
            {
                var error = "Failed to copy files to wua cache. COMException: " + ComErrorToString(cex);
                pendingUpdate.Error = error;
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.PrepareUpdateCollectionDriver => CopyToCache failed. {0}\n", error);
            }
            catch (Exception e)
            {
                var error = "Failed to copy files to wua cache. Exception: " + e.Message;
                pendingUpdate.Error = error;
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.PrepareUpdateCollectionDriver => CopyToCache failed. {0}\n", error);
            }
        }

        /// <summary>
        /// Checks that a language pack has exactly one install file with a download URL and an
        /// archived copy on disk, and returns that archive path as the installer to run. On any
        /// failure exe stays empty and error holds the reason; BatchInstallLanguagePack tests the
        /// empty exe to decide.
        /// </summary>
        private void PrepareLanguagePack(Metric pendingUpdate, out string exe, out string error)
        {
            exe = string.Empty;
            error = string.Empty;

            // A language pack is expected to ship as a single installer; zero or several files are
            // rejected.
            if (pendingUpdate.IndexedFileInfo.Count != 1)
            {
                error = "Invalid number of language pack install files";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", error);
                return;
            }

            var ifi = pendingUpdate.IndexedFileInfo[0];
            if (string.IsNullOrEmpty(ifi.DownloadUrl))
            {
                error = "Patch is missing download url";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", error);
                return;
            }

            if (string.IsNullOrEmpty(ifi.ArchivePath))
            {
                error = "Patch is missing install files";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("{0}\n", error);
                return;
            }

            var file = new FileInfo(ifi.ArchivePath);
            if (!file.Exists)
            {
                error = "Archive install file does not exist";
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("File does not exist [{0}]\n", file.FullName);
                return;
            }

            // The archived file is itself the executable that InstallLanguagePack starts.
            exe = ifi.ArchivePath;
        }

        /// <summary>
        /// Runs one synchronous, unattended WUA installation for the whole collection. Returns
        /// false and writes the same error to every metric when no result came back; otherwise the
        /// result is passed back through the ref parameter for ProcessInstallResult.
        /// </summary>
        private bool InstallUpdates(ref List<Metric> pendingUpdates, ref UpdateCollection updates, ref IInstallationResult result)
        {
            result = null;
            var error = String.Empty;
            try
            {
                // The installer comes from the shared session, so SearchForUpdate must already
                // have created it.
                var installer = _updateSession.CreateUpdateInstaller() as IUpdateInstaller2;
                installer.AllowSourcePrompts = false;
                installer.ForceQuiet = true;
                installer.Updates = updates;
                InstallMngr.Instance.Logger.Trace("Starting installation with [" + installer.Updates.Count + "] patches");
                InstallMngr.Instance.Logger.Trace("Current IsBusy state [" + installer.IsBusy + "] and RebootRequiredBeforeInstallation [" + installer.RebootRequiredBeforeInstallation + "]");
                
                if (installer.RebootRequiredBeforeInstallation)
                    // DO NOT ALTER - this string is hard-coded in server code and any
                    // Changes to it will break the Server logic
                    InstallMngr.Instance.Logger.Warn("System reboot is needed before install.");

                // Install blocks until WUA finishes every update in the collection; per-update
                // outcomes are read later through GetUpdateResult.
                result = installer.Install();
                InstallMngr.Instance.Logger.Trace("Finished patches installation with synchronous result."
                    + "HResult [" + result.HResult + "] result.ResultCode [" + result.ResultCode + "]\n");
            }
            catch (COMException cex)
            {
                error = "Failed to install. COMException: " + ComErrorToString(cex);
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.InstallUpdates => {0}\n", error);
            }
            catch (Exception e)
            {
                error = "Failed to install. Exception: " + e.Message;
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.InstallUpdates => {0}\n", error);
            }

            // A null result means one of the catches ran and error holds its message; every metric
            // gets it, including ones that were never in the collection.
            if (result == null)
            {
                foreach (var pendingUpdate in pendingUpdates)
                {
                    pendingUpdate.Error = error;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a language pack installer with no window and waits for it without a time limit.
        /// Returns true for exit code 0 or the reboot-required success code; exceptions are logged
        /// and leave exitCode at -1, which counts as failure.
        /// </summary>
        private bool InstallLanguagePack(string exe)
        {
            var exitCode = -1;
            var process = (Process)null;
            try
            {
                // The working directory is the patch archive folder so the installer starts
                // alongside its archive.
                var processStarInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Mngr.PatchArchiveDir,
                    FileName = exe
                };

                InstallMngr.Instance.Logger.TraceFormat("Started language pack installation. [{0}]", processStarInfo.FileName);
                
                process = Process.Start(processStarInfo);
                // No timeout: a hung installer blocks this thread and the rest of the batch.
                process.WaitForExit();

                exitCode = process.ExitCode;
                var reboot = string.Empty;
                // The reboot-required success code raises the agent-wide reboot flag; nothing here
                // clears it.
                if (exitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                {
                    InstallMngr.Instance.RebootRequired = true;
                    reboot = "Reboot required to complete the install";
                }

                // Example: exit code 5 logs "0x5", and -1 logs "0xFFFFFFFF" because hex formatting
                // of an int shows its two's complement bits.
                var hresult = "0x" + exitCode.ToString("X").ToUpper();
                if (exitCode == 0 || exitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                {
                    InstallMngr.Instance.Logger.TraceFormat("Finished language pack installation. Exit code [{0}] {1}\n", hresult, reboot);
                }
                else
                {
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Finished language pack installation. Exit code [{0}] {1}\n", hresult, reboot);
                }
            }
            catch (Exception e)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.InstallLanguagePack => {0}\n", e);
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
            // The same two codes that counted as success in the log decide the return value.
            return exitCode == 0 || exitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED;
        }

        /// <summary>
        /// Writes each installed update's outcome onto the metric whose Guid equals the update's
        /// UpdateID. An empty error string means success and clears any earlier error on that
        /// metric. Results are read by index, so position i in updates must be the update at
        /// position i of the installation result.
        /// </summary>
        private void ProcessInstallResult(ref List<Metric> pendingUpdates, ref UpdateCollection updates, ref IInstallationResult result)
        {
            for (var index = 0; index < updates.Count; index++)
            {
                var metricKey = string.Empty;
                var error = string.Empty;
                try
                {
                    // If this read throws, metricKey stays empty and the finally block gives the
                    // error only to metrics whose Guid is the empty string.
                    metricKey = updates[index].Identity.UpdateID;
                    // RebootRequired is read from the overall result, so it reports the same value
                    // for every update in the batch.
                    var reboot = result.RebootRequired;
                    if (reboot && !InstallMngr.Instance.RebootRequired)
                    {
                        InstallMngr.Instance.RebootRequired = true;
                    }

                    // The HRESULT, not the result code, decides success: a non-zero HRESULT
                    // produces an error even when the result code alone would not.
                    var hresult = result.GetUpdateResult(index).HResult;
                    var opResult = result.GetUpdateResult(index).ResultCode;
                    var opResultStr = opResult.ToString();
                    // Strips the enum prefix for display, for example "orcFailed" becomes
                    // "Failed".
                    opResultStr = opResultStr.Replace("orc", "");
                    if (opResult == OperationResultCode.orcAborted || opResult == OperationResultCode.orcFailed)
                    {
                        error = opResultStr;
                    }

                    InstallMngr.Instance.Logger.TraceFormat("({0}) Install {1} OperationResultCode: {2}", index + 1, updates[index].Title, opResultStr);
                    // Zero is treated as success for this update.
                    if (hresult == 0)
                    {
                        InstallMngr.Instance.Logger.TraceFormat("{0} is Installed. Reboot:{1} to complete the install.", updates[index].Title, (reboot) ? "Required" : "NotRequired");
                    }
                    else
                    {
                        string logMsg;
                        string logDetail;
                        // TranslateError fills a message and a detail, which together form the
                        // stored error text.
                        _wuaErrorCodes.TranslateError(hresult, out logMsg, out logDetail);
                        error = "Failed to install. " + logMsg + " " + logDetail;
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("({0}) Failed to install. {1}. {2}", index + 1, updates[index].Title, logMsg + " " + logDetail);
                    }
                }
                catch (COMException cex)
                {
                    error = "Failed to install. COMException: " + ComErrorToString(cex);
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.ProcessInstallResult => {0}", error);
                }
                catch (Exception e)
                {
                    error = "Failed to install. Exception: " + e.Message;
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.ProcessInstallResult => {0}", error);
                }
                finally
                {
                    // Runs even after an exception, so every update's metric gets either its
                    // result or the exception text.
                    foreach (var pendingUpdate in pendingUpdates)
                    {
                        if (metricKey == pendingUpdate.Guid)
                        {
                            pendingUpdate.Error = error;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up exactly one update by UpdateID, adding RevisionNumber to the criteria when the
        /// revision is not zero. Returns null when the session can't be set up, the guid is empty,
        /// the search throws, or the search does not succeed with exactly one match; callers treat
        /// null as not found.
        /// </summary>
        private ISearchResult SearchForUpdate(string title, string guid, string revision)
        {
            InstallMngr.Instance.Logger.TraceFormat("Title[{0}] Guid[{1}] Revision[{2}]", title, guid, revision);
            // The first call creates the shared session and searcher that the later install steps
            // use.
            if (_updateSession == null)
            {
                SetupOnlineSearch();
            }

            if (_updateSession == null || _updateSearcher == null)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Null Session/Searcher");
                return null;
            }

            ISearchResult searchResult = null;
            // A WUA criteria string needs the UpdateID, so an empty guid is rejected before
            // searching.
            if (string.IsNullOrEmpty(guid))
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.SearchForUpdate => Passed-in Guid was null.");
                return null;
            }
            try
            {
                // Convert.ToInt32 gives 0 for a null revision, so null searches by UpdateID alone;
                // non-numeric text throws and is logged by the generic catch. Example: guid G with
                // revision "201" builds "UpdateID='G' and RevisionNumber=201".
                searchResult = Convert.ToInt32(revision) == 0 ? _updateSearcher.Search("UpdateID='" + guid + "'") : _updateSearcher.Search("UpdateID='" + guid + "' and RevisionNumber=" + revision);
            }
            catch (COMException cex)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.SearchForUpdate => {0}", ComErrorToString(cex));
            }
            catch (Exception e)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.SearchForUpdate => {0}", e);
            }

            // Both zero and several matches count as not found.
            if (searchResult != null && searchResult.ResultCode == OperationResultCode.orcSucceeded && searchResult.Updates.Count == 1)
            {
                return searchResult;
            }

            return null;
        }

        /// <summary>
        /// Creates the shared session and an online searcher and points the searcher at a
        /// registered update service. The Microsoft Update registration is preferred over Windows
        /// Update when both are present. The session field is set before the service scan, so this
        /// runs only once even when neither service is found.
        /// </summary>
        private void SetupOnlineSearch()
        {
            IUpdateService regWu = null;
            IUpdateService regMU = null;
            // Fixes the session locale so search results don't depend on the account the agent
            // runs under.
            _updateSession = new UpdateSession { UserLocale = 1033, };
            _updateSearcher = _updateSession.CreateUpdateSearcher();
            _updateSearcher.Online = true;

            var serviceManager = _updateSession.CreateUpdateServiceManager();
            // Each registration is matched on its ServiceID against the two constants;
            // registrations with a null ServiceID are ignored.
            foreach (var service in serviceManager.Services)
            {
                string serviceId;
                if ((serviceId = ((IUpdateService)service).ServiceID) != null)
                {
                    switch (serviceId)
                    {
                        case ServiceIdWindowsUpdate:
                            regWu = service as IUpdateService;
                            break;

                        case ServiceIdMicrosoftUpdate:
                            regMU = service as IUpdateService;
                            break;
                    }
                }

                // The scan stops once both registrations are known.
                if (regWu != null && regMU != null)
                {
                    break;
                }
            }

            // For Microsoft Update the server selection is changed only when the registration has
            // a service URL; otherwise the searcher keeps its default selection.
            if (regMU != null)
            {
                _updateSearcher.ServiceID = regMU.ServiceID;
                if (regMU.ServiceUrl != null)
                {
                    _updateSearcher.ServerSelection = ServerSelection.ssOthers;
                }
                return;
            }

            // Windows Update selects ssOthers when the registration has a URL, and ssWindowsUpdate
            // when it doesn't.
            if (regWu != null)
            {
                _updateSearcher.ServiceID = regWu.ServiceID;
                _updateSearcher.ServerSelection = regWu.ServiceUrl != null ? ServerSelection.ssOthers : ServerSelection.ssWindowsUpdate;
                return;
            }

            // With neither registration found, the searcher keeps its default service and searches
            // still run.
            if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.Error("InstallUtil.OnlineSearch => Null microsoft and windows update");
        }

        /// <summary>
        /// Uninstalls each eligible metric, either as a language pack through lpksetup or as a KB
        /// through the command built by GetUninstallArguments. Each process is waited on, the Setup
        /// event log is read for a WUSA message, and the exit code is mapped to a result. Metrics
        /// approved for install are skipped, so this takes every other approval.
        /// </summary>
        private void UninstallWindowsPatchesHelper(List<Metric> metrics, bool immediateAction)
        {
            // Position of the current metric in the list, counted before any filter; log lines get
            // a trailing newline except for the last metric. Example: with 3 metrics, the lines
            // for metrics 1 and 2 end in "\n" and the third does not.
            var count = 0;
            foreach (var metric in metrics)
            {
                count++;

                // The same filters as for installing, except that the approval test is inverted.
                if (metric.IsThirdParty ||
                    metric.CurrentState == Metric.State.Complete ||
                    metric.Approval == Mngr.Install)
                {
                    continue;
                }

                if (immediateAction && metric.CurrentState == Metric.State.OnSchedule)
                {
                    continue;
                }

                string language;
                // Language packs are recognised by title and download URL and removed by locale
                // tag instead of by KB.
                if (IsLanguagePack(metric, out language))
                {
                    metric.Error = (UninstallLanguagePack(metric, language)) ? string.Empty : "Failed to uninstall language pack";
                    continue;
                }

                // Without a KB there is nothing to pass to wusa; the metric is marked Complete so
                // it isn't tried again.
                if (string.IsNullOrEmpty(metric.Kbid))
                {
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.UninstallWindowsPatchesHelper => KB ID missing. Required for uninstall{0}", (count != metrics.Count) ? "\n" : "");
                    metric.Error = "KB is missing";
                    metric.CurrentState = Metric.State.Complete;
                    continue;
                }

                string targetDir;
                string filename;
                string arguments;
                // No usable command line: the metric is marked Complete with an error and isn't
                // retried.
                if (!GetUninstallArguments(metric, out targetDir, out filename, out arguments))
                {
                    metric.Error = "Failed to retrieve uninstall arguments";
                    metric.CurrentState = Metric.State.Complete;
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Failed to retrieve uninstall arguments{0}", (count != metrics.Count) ? "\n" : "");
                    continue;
                }

                Process process = null;
                try
                {
                    var processStarInfo = new ProcessStartInfo
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WorkingDirectory = targetDir,
                            FileName = filename,
                            Arguments = arguments,
                        };

                    InstallMngr.Instance.Logger.TraceFormat("Title[{0}] Guid[{1}] ", metric.Title, metric.Guid);
                    InstallMngr.Instance.Logger.TraceFormat("{0} {1}", filename, arguments);
                    process = Process.Start(processStarInfo);
                    // The wait is bounded; if the process hasn't exited, reading ExitCode below
                    // throws and the catch stores the exception message on the metric.
                    var exited = process.WaitForExit(300000);
                    if (!exited)
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.Error("InstallUtil.UninstallWindowsPatchesHelper => Uninstall didn't finish within 30 mins. Exited uninstall process");
                    }

                    const int millis = 30 * 1000; //wait 30 secs to setup eventlog for parsing
                    Thread.Sleep(millis);
                    // The Setup log message is read only to be logged; the exit code alone decides
                    // the outcome.
                    var eventLogMessage = GetUninstallResult();

                    var success = false;
                    var message = string.Empty;
                    // The reboot code raises both the agent-wide reboot flag and the
                    // uninstall-specific flag.
                    if (process.ExitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                    {
                        InstallMngr.Instance.RebootRequired = true;
                        InstallMngr.Instance.UninstallNeedsReboot = true;
                        message = "Reboot required to complete the uninstall";
                    }
                    else if (process.ExitCode == 2359303) //Patch not installed
                    {
                        success = true;
                        message = "Patch was not installed. Nothing to remove";
                    }
                    else if (process.ExitCode != 0)
                    {
                        message = "Failed to uninstall patch";
                        metric.Error = message;
                    }

                    // Example: exit code 1603 is logged as "0x643".
                    var exitCode = "0x" + process.ExitCode.ToString("X").ToUpper();
                    if (success)
                    {
                        if (InstallMngr.Instance.Logger.IsWarnEnabled) InstallMngr.Instance.Logger.WarnFormat("ExitCode[{0}] Message[{1}] EventLogMessage[{2}]{3}", exitCode, message, eventLogMessage, (count != metrics.Count) ? "\n" : "");
                    }
                    else if (process.ExitCode == 0 || process.ExitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                    {
                        InstallMngr.Instance.Logger.TraceFormat("ExitCode[{0}] Message[{1}] EventLogMessage[{2}]{3}", exitCode, message, eventLogMessage, (count != metrics.Count) ? "\n" : "");
                    }
                    else
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("ExitCode[{0}] Message[{1}] EventLogMessage[{2}]{3}", exitCode, message, eventLogMessage, (count != metrics.Count) ? "\n" : "");
                    }
                }
                catch (Exception e)
                {
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.UninstallWindowsPatchesHelper => {0}{1}", e, (count != metrics.Count) ? "\n" : "");
                    metric.Error = e.Message;
                }
                finally
                {
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Removes a language pack by starting lpksetup.exe from the system folder with the locale
        /// tag found by IsLanguagePack, for example "fr-CA". Waits without a time limit and reports
        /// success for exit code 0 or the reboot-required code, which also raises the agent-wide
        /// reboot flag.
        /// </summary>
        private bool UninstallLanguagePack(Metric metric, string language)
        {
            var exitCode = -1;
            var process = (Process)null;
            try
            {
                // SpecialFolder.System is the system directory, which holds lpksetup.exe and
                // serves as its working directory.
                var winDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                var exe = winDir + "\\lpksetup.exe";
                // The locale tag is appended as the last argument, for example "/s /r /u fr-CA".
                var command = "/s /r /u " + language;
                var processStarInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = winDir,
                    FileName = exe,
                    Arguments = command,
                };

                InstallMngr.Instance.Logger.TraceFormat("Title[{0}] Guid[{1}]", metric.Title, metric.Guid);
                InstallMngr.Instance.Logger.TraceFormat("{0} {1}", exe, command);
                process = Process.Start(processStarInfo);
                process.WaitForExit();

                exitCode = process.ExitCode;
                var reboot = string.Empty;
                if (exitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                {
                    InstallMngr.Instance.RebootRequired = true;
                    reboot = "Reboot required to complete the uninstall";
                }

                var exitCodeStr = "0x" + process.ExitCode.ToString("X").ToUpper();
                if (exitCode == 0 || exitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                {
                    InstallMngr.Instance.Logger.TraceFormat("ExitCode[{0}] Message[{1}]\n", exitCodeStr, reboot);
                }
                else
                {
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("ExitCode[{0}] Message[{1}]\n", exitCodeStr, reboot);
                }
            }
            catch (Exception e)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.UninstallLanguagePack => {0}\n", e);
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }

            // An exception before the process exits leaves exitCode at -1, which counts as
            // failure.
            return exitCode == 0 || exitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED;
        }

        /// <summary>
        /// Builds the uninstall command line for a KB. On OS major version 6 and above it uses
        /// wusa.exe with the KB number, quiet and no restart. Below 6 it looks for a $NtUninstall
        /// folder under the Windows directory whose name contains the KB and runs spuninst from it.
        /// Returns false when nothing was found or an exception occurred, leaving the outputs empty
        /// in the not-found case.
        /// </summary>
        private bool GetUninstallArguments(Metric metric, out string workingDir, out string filename, out string arguments)
        {
            workingDir = string.Empty;
            filename = string.Empty;
            arguments = string.Empty;
            var found = false;
            try
            {
                // Version checks use Environment.OSVersion, whose reported version can depend on
                // the process manifest.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    found = true;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        // On 64-bit Windows the path goes through the Sysnative alias, which the
                        // file system redirector provides so that a 32-bit process reaches the
                        // native System32 and its wusa.exe.
                        workingDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Sysnative\\";
                        filename = workingDir + "\\wusa.exe";
                        arguments = "/uninstall /kb:" + metric.Kbid + " /quiet /norestart";
                    }
                    else
                    {
                        workingDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                        filename = workingDir + "\\wusa.exe";
                        arguments = "/uninstall /kb:" + metric.Kbid + " /quiet /norestart";
                    }
                }
                else if (Environment.OSVersion.Version.Major < 6)
                {
                    // The folder match is a plain substring test on the full path, so the first
                    // directory whose path contains the KB text wins.
                    var dirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    var unInstallDirs = dirInfo.GetDirectories("$NtUninstall*");
                    foreach (var dir in unInstallDirs)
                    {
                        if (dir.FullName.Contains(metric.Kbid))
                        {
                            workingDir = dir.FullName + "\\spuninst\\";
                            filename = workingDir + "\\spuninst.exe";
                            arguments = " /quiet /norestart";
                            found = true;
                            break;
                        }
                    }
                    if (!found && InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Failed to find uninstall arguments. Could not locate NtUninstall directory for Guid[{0}] Kb[{1}] Title[{2}]", metric.Guid, metric.Kbid, metric.Title);
                }
                else
                {
                    if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Failed to find uninstall arguments. Unknown os version[{0}]", Environment.OSVersion.Version);
                }
            }
            catch (Exception e)
            {
                found = false;
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.GetUninstallArguments => {0}", e);
            }
            return found;
        }


        /// <summary>
        /// Refuses uninstall only on OS version 6.0; every other major/minor pair is allowed.
        /// </summary>
        private bool IsUninstallSupported()
        {
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether a metric is a language pack and, if so, builds the "ll-CC" locale tag
        /// that lpksetup needs from the single download URL. Both parts must be found; otherwise it
        /// returns false and language stays null.
        /// </summary>
        private bool IsLanguagePack(Metric metric, out string language)
        {
            language = null;
            // The title test ignores case: any title containing "language pack" qualifies.
            var title = metric.Title.ToLower();
            if (!title.Contains("language pack"))
            {
                return false;
            }

            //Only interested in installer file
            if (metric.IndexedFileInfo.Count != 1)
            {
                return false;
            }

            string lang = null;
            string loc = null;
            var info = metric.IndexedFileInfo[0];
            // The whole URL is split on '-', scheme and host included. Example: "a-fr-b_ca_x.cab"
            // splits into "a", "fr" and "b_ca_x.cab".
            var temp = info.DownloadUrl.Split('-');
            foreach (var data in temp)
            {
                // A segment with no '_' can supply the language: the first two-character segment
                // wins, so "fr" becomes lang and "a" is ignored.
                var arr = data.Split('_');
                if (arr.Length == 1)
                {
                    if (data.Length == 2 && string.IsNullOrEmpty(lang))
                    {
                        lang = data;
                    }
                    continue;
                }

                // A segment containing '_' can supply the region: the first two-character piece
                // wins and is upper-cased, so "b_ca_x.cab" gives "CA".
                foreach (var data2 in arr)
                {
                    if (data2.Length == 2 && string.IsNullOrEmpty(loc))
                    {
                        loc = data2.ToUpper();
                    }

                }
            }

            // Continuing the example, lang "fr" and loc "CA" produce "fr-CA".
            if (!string.IsNullOrEmpty(lang) && !string.IsNullOrEmpty(loc))
            {
                language = lang + "-" + loc;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exact ordinal match of a WUA category ID against the language pack category constant;
        /// IDs that differ only in letter case don't match.
        /// </summary>
        private static bool IsLanguagePackCategory(ICategory c)
        {
            return string.CompareOrdinal(c.CategoryID, Window7LanguagePack) == 0;
        }

        /// <summary>
        /// Returns the text of the newest WUSA event in the Setup log, or an empty string when none
        /// turns up or reading fails. Only the first five records, newest first, are checked.
        /// </summary>
        private string GetUninstallResult()
        {
            try
            {
                // ReverseDirection reads the newest records first, so the event for the uninstall
                // that just ran comes before older ones.
                var setupLogQuery = new EventLogQuery("SetUp", PathType.LogName) { ReverseDirection = true };
                var eventLogReader = new EventLogReader(setupLogQuery);
                var currentCulture = Thread.CurrentThread.CurrentCulture;
                // The thread culture is set to en-US while the event description is formatted and
                // restored before returning.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                // The budget is decremented for every record read; the fifth record that isn't
                // from WUSA stops the loop.
                int count = 5;
                var eventLogMessage = string.Empty;
                var evtRecord = eventLogReader.ReadEvent();
                while (evtRecord != null)
                {
                    count--;
                    if (string.CompareOrdinal(evtRecord.ProviderName, "Microsoft-Windows-WUSA") == 0)
                    {
                        eventLogMessage = evtRecord.FormatDescription();
                        break;
                    }
                    if (count == 0)
                    {
                        break;
                    }

                    evtRecord = eventLogReader.ReadEvent();

                }
                // Restores the caller's culture on the normal path.
                Thread.CurrentThread.CurrentCulture = currentCulture;
                return eventLogMessage;
            }
            catch (Exception e)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.GetUninstallResult => {0}", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts the reboot behaviour to a short label for trace logging; values other than the
        /// three listed give an empty string.
        /// </summary>
        private string BehaviorToString(IInstallationBehavior behavior)
        {
            var reboot = string.Empty;
            switch (behavior.RebootBehavior)
            {
                case InstallationRebootBehavior.irbAlwaysRequiresReboot:
                    reboot = "Always required";
                    break;
                case InstallationRebootBehavior.irbCanRequestReboot:
                    reboot = "Can request";
                    break;
                case InstallationRebootBehavior.irbNeverReboots:
                    reboot = "Never";
                    break;
            }
            return reboot;
        }

        /// <summary>
        /// Returns true only when wuauserv ends up Running. A stopped, stopping or paused service
        /// gets one start attempt. A service that is starting or in another transitional state gets
        /// no start attempt and only a second state read, so it counts as running only if it
        /// finished starting in between.
        /// </summary>
        private bool IsWuaRunning()
        {
            var state = GetWuaState();
            if (state == WuaState.Running)
            {
                return true;
            }

            // A service that is already starting is not started again.
            if (state == WuaState.Stopped || state == WuaState.Stopping || state == WuaState.Paused)
            {
                InstallMngr.Instance.Logger.TraceFormat("Wua service is not running. Attempting to start...");
                // A service still stopping can't be started yet, so there is a fixed ten second
                // wait before trying.
                if (state == WuaState.Stopping)
                {
                    Thread.Sleep(10*1000); //give it some time to transition to stopped state
                }
                StartWua();
            }

            // A second read decides the result, since StartWua swallows its own failures.
            state = GetWuaState(); //see if the state has changed
            if (state != WuaState.Running)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Couldn't start wua service");
                return false;
            }

            return true;
        }

        private enum WuaState
        {
            Running,
            Stopped,
            Paused,
            Stopping,
            Starting,
            StatusChanging
        }

        /// <summary>
        /// Reads wuauserv's status and maps it to WuaState.
        /// </summary>
        private WuaState GetWuaState()
        {
            var controller = new System.ServiceProcess.ServiceController("wuauserv");
            switch (controller.Status)
            {
                case System.ServiceProcess.ServiceControllerStatus.Running:
                    return WuaState.Running;

                case System.ServiceProcess.ServiceControllerStatus.Stopped:
                    return WuaState.Stopped;

                case System.ServiceProcess.ServiceControllerStatus.Paused:
                    return WuaState.Paused;

                case System.ServiceProcess.ServiceControllerStatus.StopPending:
                    return WuaState.Stopping;

                case System.ServiceProcess.ServiceControllerStatus.StartPending:
                    return WuaState.Starting;

                // ContinuePending and PausePending fall through to StatusChanging.
                default:
                    return WuaState.StatusChanging;
            }
        }

        /// <summary>
        /// Starts wuauserv through ServiceUtil with a 30 second timeout. Failures are only logged;
        /// IsWuaRunning checks the outcome by reading the state again.
        /// </summary>
        private void StartWua()
        {
            try
            {
                InstallMngr.Instance.Logger.Trace("Starting Wua service");
                var startTimeout = TimeSpan.FromMilliseconds(30000);
                // The boolean and null arguments are passed through to ServiceUtil as they stand.
                ServiceUtil.StartServiceForceSetting("wuauserv", true, startTimeout, null, true);
            }
            catch (Exception e)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.StartWua => Couldn't start wua service. {0}", e);
            }
        }
        #endregion

        /// <summary>
        /// Converts a COMException to text through ErrorHandler.ErrorLookup; all catch blocks here
        /// use it for COM failures.
        /// </summary>
        private string ComErrorToString(COMException cex)
        {
            return ErrorHandler.ErrorLookup(cex);
        }

        /// <summary>
        /// Downloads a file over FTP with an anonymous login and writes it to fileInfo's path,
        /// overwriting any existing file. Errors are logged and swallowed; a new FileInfo is
        /// returned so the caller can check Exists.
        /// </summary>
        private FileInfo FtpDownload(Uri uri, FileInfo fileInfo)
        {
            // Passive mode, binary transfer and no keep-alive are set for this single file
            // transfer.
            var ftpReq = (FtpWebRequest)WebRequest.Create(uri);
            ftpReq.KeepAlive = false;
            ftpReq.UsePassive = true;
            ftpReq.UseBinary = true;
            ftpReq.Method = WebRequestMethods.Ftp.DownloadFile;
            ftpReq.Credentials = new NetworkCredential("anonymous", "password");
            try
            {
                using (var ftpResp = (FtpWebResponse)ftpReq.GetResponse())
                {
                    using (var respStream = ftpResp.GetResponseStream())
                    {
                        // FileMode.Create creates the file or truncates an existing one before the
                        // response stream is copied in.
                        using (var fs = new FileStream(fileInfo.FullName, FileMode.Create, FileAccess.Write))
                        {
                            respStream.CopyTo(fs);
                            fs.Flush();
                        }
                    }
                }
                InstallMngr.Instance.Logger.TraceFormat("Downloaded[{0}]", fileInfo.FullName);
            }
            catch (Exception ex)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("InstallUtil.FtpDownload => Couldn't download [{0}]. {1}", fileInfo.FullName, ex);
            }

            // A new instance is returned because the incoming FileInfo may have cached a state
            // from before the download.
            return new FileInfo(fileInfo.FullName);
        }
    }
}
