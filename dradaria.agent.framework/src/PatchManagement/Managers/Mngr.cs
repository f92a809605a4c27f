/*
 * Moves patch files for approved updates onto the local disk, either through an IUpdateService
 * cache or straight from each file's download URL, and records where each file landed. On the
 * cache route, SubmitToCache registers every file that has a URL under an id of the form
 * Guid.Index. DownloadFromCache then waits for those ids to appear in the cache, reads each id's
 * metadata and copies present files into a folder chosen from that metadata. DownloadFromSource
 * skips the cache, fetches each URL into the archive or third-party folder, and refuses names that
 * escape that folder. Both download routes mark successful files through IsArchived and
 * ArchivePath on the shared Metric objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.PatchManagement.Utilities;
using NUSClientPublic;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    /// <summary>
    /// Gives derived managers the folder layout, the status strings and the shared download
    /// helpers; the constructor makes sure the metadata and archive folders exist before any of
    /// them run.
    /// </summary>
    public abstract class Mngr
    {
        #region Members

        /// <summary>
        /// Id that gets special handling: it is looked up in the cache by its bare Guid instead of
        /// Guid.Index, and it lands in PatchManagementDir.
        /// </summary>
        internal static readonly string PatchThisUuid = "cd51356a-205e-4825-853c-4b3f4fb2284c";
        internal static readonly string ThirdPartyClassificationUuid = "871a0782-be12-a5c4-c57f-1bd6d9f7144e";

        /// <summary>
        /// One lock object shared by every instance of every derived manager, exposed through
        /// ApprovalsPadlock.
        /// </summary>
        private static readonly object ApprovalsLock = new object();

        /// <summary>
        /// The folders below are built from this value once, when the type is first used; each
        /// derived folder ends with a backslash so file names can be appended directly.
        /// </summary>
        public static readonly string PatchManagementDir = dradaria.agent.framework.util.Utility.GetPatchManagementFolder();
        public static readonly string PatchMetadataDir = PatchManagementDir + "\\metadata\\";
        internal static readonly string PatchArchiveDir = PatchManagementDir + "\\archive\\";
        public static readonly string PatchThisDir = PatchManagementDir + "\\ThirdPartyPatch\\";
        /// <summary>
        /// Destination for third-party files, both from the cache and from the source URL.
        /// </summary>
        internal static readonly string ApplicationUpdaterDir = PatchThisDir + "\\Downloads\\";

        /// <summary>
        /// The cache's kbs value marks a file as third party when it equals either this or
        /// ThirdParty; SubmitToCache only ever writes ThirdParty.
        /// </summary>
        internal static readonly string ThirdPartyOldName = "3rd Party";
        internal static readonly string ThirdParty = "Third Party";
        /// <summary>
        /// DownloadFromCache picks utDriver when the cached url contains "driver", otherwise
        /// utSoftware.
        /// </summary>
        internal static readonly string TypeSoftware = "utSoftware";
        internal static readonly string TypeDriver = "utDriver";

        /// <summary>
        /// These strings are compared with the first entry of a ConfigItem's Values by the approval
        /// predicates in ServerConfigCmd.
        /// </summary>
        internal static readonly string Install = "Install";
        internal static readonly string Uninstall = "Uninstall";
        internal static readonly string Declined = "Declined";
        internal static readonly string NotApproved = "NotApproved";

        /// <summary>
        /// Compared with ConfigItem.Info2 to exclude rejected items.
        /// </summary>
        internal static readonly string Rejected = "Rejected";

        #endregion

        #region Constructor

        /// <summary>
        /// Each folder gets its own try, so a failure on the metadata folder still lets the archive
        /// folder be attempted; failures are only logged and construction carries on.
        /// </summary>
        protected Mngr()
        {
            try
            {
                if (!Directory.Exists(PatchMetadataDir))
                {
                    Directory.CreateDirectory(PatchMetadataDir);
                }
            }
            catch (Exception ex)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr.Mngr => Failed to create directory {0}. {1}", PatchMetadataDir, ex);
            }

            try
            {
                if (!Directory.Exists(PatchArchiveDir))
                {
                    Directory.CreateDirectory(PatchArchiveDir);
                }
            }
            catch (Exception ex)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr.Mngr => Failed to create directory {0}. {1}", PatchArchiveDir, ex);
            }
        }
        #endregion

        #region Members

        protected bool Busy;
        #endregion

        #region Properties

        /// <summary>
        /// Derived code can lock on this to serialize work on approvals across instances; nothing
        /// in this class takes the lock itself.
        /// </summary>
        protected static object ApprovalsPadlock
        {
            get
            {
                return ApprovalsLock;
            }
        }
        #endregion

        #region Private

        /// <summary>
        /// Registers each downloadable file of each metric with the cache so the cache can fetch
        /// it. A null cache or null list logs an error and submits nothing. Metrics without file
        /// entries are skipped with a warning, and within a metric only records with a non-empty
        /// DownloadUrl are sent.
        /// </summary>
        protected void SubmitToCache(IUpdateService cache, List<Metric> approvals)
        {
            if (cache == null || approvals == null)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.Error("Mngr::SubmitToCache => Update service or Install list reference is NULL");
                return;
            }

            InstallMngr.Instance.Logger.Trace("Submitting to cache");

            try
            {
                var count = 0;
                foreach (var metric in approvals)
                {
                    if (metric.IndexedFileInfo == null || metric.IndexedFileInfo.Count == 0)
                    {
                        if (InstallMngr.Instance.Logger.IsWarnEnabled) InstallMngr.Instance.Logger.WarnFormat("Mngr::SubmitToCache => No download URL available. Not submitting {0}", metric.ToString());
                        continue;
                    }

                    // Third-party metrics are submitted under the fixed ThirdParty label instead
                    // of their Kbid; DownloadFromCache later reads this back from the kbs field to
                    // set IsThirdParty.
                    var kbid = (metric.IsThirdParty) ? ThirdParty : metric.Kbid;
                    foreach (var record in metric.IndexedFileInfo)
                    {
                        if (!string.IsNullOrEmpty(record.DownloadUrl))
                        {
                            // Example: Guid abc with file Index 2 gives id abc.2.
                            // RequiredPatchFiles and DownloadFromCache rebuild the same format, so
                            // changing it here breaks lookups there.
                            var uuid = metric.Guid + "." + record.Index.ToString(CultureInfo.InvariantCulture);
                            cache.Submit(uuid, record.DownloadUrl, record.Filename, metric.Title, metric.SizeNeededInBytes, kbid, metric.Revision, string.Empty, string.Empty, false);
                            // count grows only for records actually submitted, so it can be lower
                            // than the number of file entries.
                            InstallMngr.Instance.Logger.TraceFormat("({0}) Title[{1}] Guid[{2}] SizeNeededInBytes[{3}] DownloadUrl[{4}]", ++count, metric.Title, uuid, metric.SizeNeededInBytes, record.DownloadUrl);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining submissions; files submitted before it stay
                // submitted.
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::SubmitToProbeCache => {0}", ex);
            }
        }

        /// <summary>
        /// Copies cached files for the approvals into local folders and refreshes each Metric from
        /// the cache metadata. It first blocks in VerifyCacheHasPatches until every needed id is
        /// present or its wait runs out, then queries each file. A failed query, missing info, a
        /// file the cache reports absent, or a failed transfer skips only that file.
        /// </summary>
        protected void DownloadFromCache(IUpdateService cache, List<Metric> approvals)
        {
            if (cache == null)
            {
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.Error("Mngr::DownloadFromCache => Null update service instance");
                return;
            }

            VerifyCacheHasPatches(cache, ref approvals);

            InstallMngr.Instance.Logger.Trace("Downloading needed files from cache");

            var count = 0;
            // approvals is not checked for null, unlike in SubmitToCache.
            foreach (var metric in approvals)
            {
                if (metric.IndexedFileInfo == null)
                {
                    continue;
                }

                foreach (var fileInfo in metric.IndexedFileInfo)
                {
                    string uuid;
                    // The special update uses its bare Guid for every file entry and is processed
                    // even without a DownloadUrl, which matches how RequiredPatchFiles lists it.
                    if (metric.Guid == PatchThisUuid)
                    {
                        uuid = metric.Guid;
                    }
                    else
                    {
                        uuid = metric.Guid + "." + fileInfo.Index.ToString(CultureInfo.InvariantCulture);

                        if (string.IsNullOrEmpty(fileInfo.DownloadUrl))
                        {
                            InstallMngr.Instance.Logger.Trace("(X)---------------------------------------------");
                            InstallMngr.Instance.Logger.TraceFormat("   uuid : {0}", uuid);
                            InstallMngr.Instance.Logger.TraceFormat("   name : {0}", metric.Title);
                            InstallMngr.Instance.Logger.Trace("   url : ");
                            continue;
                        }
                    }

                    var dictionary = default(Dictionary<string, string>);
                    try
                    {
                        dictionary = cache.DownloadInfo(uuid);
                    }
                    catch (Exception ex)
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::DownloadFromCache => {0}", ex);
                        continue;
                    }

                    if (dictionary == null)
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::DownloadFromCache => No download info received for Guid[{0}] Title[{1}]", uuid, metric.Title);
                        continue;
                    }

                    // isupdatepresent is parsed with Convert.ToBoolean, which accepts only "true"
                    // or "false" text in any case.
                    if (!Convert.ToBoolean(dictionary["isupdatepresent"]))
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::DownloadFromCache => Guid[{0}] Title[{1}] is not cached", uuid, metric.Title);
                        continue;
                    }

                    InstallMngr.Instance.Logger.TraceFormat("({0})---------------------------------------------", ++count);

                    foreach (KeyValuePair<string, string> kvp in dictionary)
                    {
                        InstallMngr.Instance.Logger.TraceFormat("   {0} : {1}", kvp.Key, kvp.Value);
                    }

                    // IsThirdParty is taken from the cache's kbs value before the folder is
                    // chosen, so the cache's label overrides what the metric carried in; for
                    // example, kbs "3rd Party" sends the file to ApplicationUpdaterDir.
                    metric.IsThirdParty = (dictionary["kbs"] == ThirdParty || dictionary["kbs"] == ThirdPartyOldName);
                    DirectoryInfo dir;
                    if (metric.IsThirdParty)
                    {
                        dir = new DirectoryInfo(ApplicationUpdaterDir);
                    }
                    else if (metric.Guid == PatchThisUuid)
                    {
                        dir = new DirectoryInfo(PatchManagementDir);
                    }
                    else
                    {
                        dir = new DirectoryInfo(PatchArchiveDir);
                    }

                    // Passed by ref to Download; whatever value it holds afterwards is what gets
                    // stored as ArchivePath.
                    var destinationDir = dir.FullName;
                    InstallMngr.Instance.Logger.TraceFormat("   destination: {0}", destinationDir);
                    var status = default(DownloadStatus);
                    try
                    {
                        status = cache.Download(
                            dictionary["uuid"],
                            dictionary["cachedLocation"],
                            dictionary["filename"],
                            Convert.ToInt64(dictionary["sizeinbytes"]),
                            dictionary["checksum"],
                            ref destinationDir);
                    }
                    catch (Exception ex)
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::DownloadFromCache => {0}", ex);
                        continue;
                    }

                    InstallMngr.Instance.Logger.TraceFormat("   DownloadStatus: {0}", status.ToString());

                    // Only Complete counts; any other status leaves IsArchived unset for this
                    // file.
                    if (status != DownloadStatus.Complete)
                    {
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::DownloadFromCache => File transfer failed. Reason is: {0}", status.ToString());
                        continue;
                    }

                    // The metric's fields are overwritten from the cache metadata only after a
                    // completed transfer.
                    fileInfo.IsArchived = true;
                    fileInfo.ArchivePath = destinationDir;
                    metric.IsThirdParty = (dictionary["kbs"] == ThirdParty || dictionary["kbs"] == ThirdPartyOldName);
                    // Example: a url with "driver" anywhere, such as a path segment "drivers",
                    // gives utDriver; the match is case-sensitive.
                    metric.Type = (dictionary["url"].Contains("driver") ? TypeDriver : TypeSoftware);
                    metric.Title = dictionary["name"];
                    metric.Revision = dictionary["version"];
                }
            }
        }

        /// <summary>
        /// Fetches each file straight from its DownloadUrl, without the cache; entries without a
        /// URL are only traced. Any file already present at the destination under that name counts
        /// as downloaded and is not fetched again.
        /// </summary>
        protected void DownloadFromSource(List<Metric> approvals)
        {
            InstallMngr.Instance.Logger.Trace("Downloading needed files");

            var count = 0;
            foreach (var metric in approvals)
            {
                if (metric.IndexedFileInfo == null)
                {
                    continue;
                }

                foreach (var fileInfo in metric.IndexedFileInfo)
                {
                    if (string.IsNullOrEmpty(fileInfo.DownloadUrl))
                    {
                        InstallMngr.Instance.Logger.Trace("(X)---------------------------------------------");
                        InstallMngr.Instance.Logger.TraceFormat("   uuid : {0}", metric.Guid);
                        InstallMngr.Instance.Logger.TraceFormat("   index : {0}", fileInfo.Index);
                        InstallMngr.Instance.Logger.TraceFormat("   name : {0}", metric.Title);
                        InstallMngr.Instance.Logger.Trace("   url : ");
                        continue;
                    }

                    InstallMngr.Instance.Logger.TraceFormat("({0})---------------------------------------------", ++count);
                    InstallMngr.Instance.Logger.TraceFormat("   uuid : {0}", metric.Guid);
                    InstallMngr.Instance.Logger.TraceFormat("   index : {0}", fileInfo.Index);
                    InstallMngr.Instance.Logger.TraceFormat("   name : {0}", metric.Title);
                    InstallMngr.Instance.Logger.TraceFormat("   url : {0}", fileInfo.DownloadUrl);

                    var uri = new Uri(fileInfo.DownloadUrl);

                    // Example: with no Filename set, a URL whose path ends in pkg/setup.exe saves
                    // as setup.exe; the query string is not part of LocalPath.
                    var filename = (string.IsNullOrEmpty(fileInfo.Filename)) ? Path.GetFileName(uri.LocalPath) : fileInfo.Filename;

                    // Unlike DownloadFromCache, the special update has no folder of its own here;
                    // every non-third-party file goes to PatchArchiveDir.
                    var destinationBaseDir = (metric.IsThirdParty) ? ApplicationUpdaterDir : PatchArchiveDir;
                    var destinationFile = new FileInfo(destinationBaseDir + filename);
                    // A Filename such as ..\x.exe would resolve above the base folder; such
                    // entries are skipped and stay unarchived.
                    if (!IsInsideFolder(destinationBaseDir, destinationFile.FullName))
                    {
                        InstallMngr.Instance.Logger.TraceFormat("   destination: ");
                        if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::DownloadFromSource => Filename[{0}] resolves outside of {1}", filename, destinationBaseDir);
                        continue;
                    }

                    if (destinationFile.Exists)
                    {
                        InstallMngr.Instance.Logger.TraceFormat("   destination : {0}", destinationFile.FullName);
                        InstallMngr.Instance.Logger.Trace("   downloadstatus : complete");
                        fileInfo.IsArchived = true;
                        fileInfo.ArchivePath = destinationFile.FullName;
                    }
                    else
                    {
                        // Success is judged only by whether the returned FileInfo exists, and
                        // ArchivePath takes that FileInfo's path, which need not equal
                        // destinationFile.
                        var downloadFile = InstallUtil.Instance.Download(uri, destinationFile);
                        if (downloadFile.Exists)
                        {
                            fileInfo.IsArchived = true;
                            fileInfo.ArchivePath = downloadFile.FullName;
                            InstallMngr.Instance.Logger.TraceFormat("   destination: {0}", destinationFile.FullName);
                            InstallMngr.Instance.Logger.Trace("   downloadstatus : complete");
                        }
                        else
                        {
                            InstallMngr.Instance.Logger.TraceFormat("   destination: ");
                            if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.Error("   downloaddtatus : failed");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the base folder into a full path ending in a separator before the prefix test, so
        /// a sibling such as archive2 does not count as inside archive. Example: base
        /// C:\pm\archive\ and path C:\pm\archive\..\x.exe resolves to C:\pm\x.exe, which lacks the
        /// prefix, so the result is false. Case is ignored, and an empty folder means the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Waits until the cache reports each required id as present. Each id gets up to ten checks
        /// with a 60-second sleep after every miss: seconds runs 600, 540 and so on down to 0, then
        /// the loop ends, so a missing id costs ten minutes. It only waits and removes nothing from
        /// approvals, so DownloadFromCache still tries ids that never arrived.
        /// </summary>
        private void VerifyCacheHasPatches(IUpdateService cache, ref List<Metric> approvals)
        {
            var files = RequiredPatchFiles(ref approvals);

            InstallMngr.Instance.Logger.Trace("Verifying cache has needed files");

            try
            {
                var count = 0;
                foreach (var uuid in files)
                {
                    InstallMngr.Instance.Logger.TraceFormat("({0}) {1}", ++count, uuid);
                    var isWaitAndRetry = true;
                    var seconds = 10 * 60;
                    while (isWaitAndRetry && seconds > 0)
                    {
                        var d = cache.DownloadInfo(uuid);

                        if (d != null && Convert.ToBoolean(d["isupdatepresent"]))
                        {
                            isWaitAndRetry = false;
                        }

                        if (isWaitAndRetry)
                        {
                            seconds = seconds - 60;
                            InstallMngr.Instance.Logger.TraceFormat("Waiting for 60 seconds. Remaining {0} seconds", seconds);
                            Thread.Sleep(60 * 1000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from DownloadInfo, ends the wait for all remaining
                // ids; DownloadFromCache then carries on anyway.
                if (InstallMngr.Instance.Logger.IsErrorEnabled) InstallMngr.Instance.Logger.ErrorFormat("Mngr::AcquireFromProbeCache => {0}", ex);
            }
        }

        /// <summary>
        /// Lists the cache ids needed. The special update contributes its bare Guid even without
        /// file entries, while other metrics contribute Guid.Index for each record with a
        /// DownloadUrl; duplicates are kept.
        /// </summary>
        private IEnumerable<string> RequiredPatchFiles(ref List<Metric> approvals)
        {
            InstallMngr.Instance.Logger.Trace("Following files are needed");

            var count = 0;
            var filesList = new List<string>();
            foreach (var metric in approvals)
            {
                if (metric.Guid == PatchThisUuid)
                {
                    count++;
                    filesList.Add(metric.Guid);
#pragma warning disable 618
                    InstallMngr.Instance.Logger.TraceFormat("({0}) Title[{1}] Guid[{2}]", count, metric.Title, metric.Guid);
#pragma warning restore 618
                }
                else
                {
                    if (metric.IndexedFileInfo == null || metric.IndexedFileInfo.Count <= 0)
                    {
                        continue;
                    }

                    foreach (var record in metric.IndexedFileInfo)
                    {
                        if (string.IsNullOrEmpty(record.DownloadUrl))
                        {
                            continue;
                        }

                        count++;
                        filesList.Add(metric.Guid + "." + record.Index.ToString(CultureInfo.InvariantCulture));
#pragma warning disable 618
                        InstallMngr.Instance.Logger.TraceFormat("({0}) Title[{1}] Guid[{2}]", count, metric.Title, metric.Guid + "." + record.Index.ToString(CultureInfo.InvariantCulture));
#pragma warning restore 618
                    }
                }
            }

            return filesList;
        }
        #endregion
    }
}
