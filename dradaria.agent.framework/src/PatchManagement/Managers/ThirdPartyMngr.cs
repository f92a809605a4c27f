/*
 * Manages third-party patches through two paths. Patch metadata is written as one XML file per
 * GUID and read back into a sorted list, and one static lock serializes reads and writes. Scan,
 * install and uninstall all run the external tool through RunTool, which turns a failed start or a
 * timeout into -1. The scan turns the tool's XML into ThirdPartyPatch objects and passes the GUIDs
 * found installed to ThirdPartyRegistry. Install and uninstall pick their work with Pending,
 * record the outcome on each Metric and mark it Complete. RefreshPatchThis copies a newer tool
 * into place for later runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using dradaria.agent.framework.PatchManagement.Objects;
using log4net;
using log4net.Layout;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    /// <summary>
    /// Singleton for third-party patches. It keeps the patch metadata archive the approvals are
    /// resolved against, and runs the third-party patch tool (ThirdPartyPatch.exe in PatchThisDir)
    /// to scan, install and uninstall third-party applications.
    /// </summary>
    /// <remarks>
    /// Tool contract: "/scan &lt;file&gt;" writes &lt;Vendors&gt;&lt;Vendor Name=".."&gt;&lt;Patch .../&gt;
    /// elements whose attributes are those ThirdPartyPatch reads; "/install &lt;guid&gt; &lt;files&gt;"
    /// and "/uninstall &lt;guid&gt;" return 0 on success and 3010 when a reboot is needed.
    /// </remarks>
    public class ThirdPartyMngr : Mngr
    {
        private const string ToolName = "ThirdPartyPatch.exe";
        private const string ScanFileName = "scan.xml";
        /// <summary>
        /// The tool's exit code for a success that needs a restart. Install and uninstall treat it
        /// as success and raise the matching reboot flag.
        /// </summary>
        private const int ExitRebootRequired = 3010;
        /// <summary>
        /// 30 minutes, which is 1,800,000 ms: the longest RunTool waits for one run of the tool.
        /// </summary>
        private const int ToolTimeoutMs = 30 * 60 * 1000;

        /// <summary>
        /// Created once, when the type is first used. Its constructor initialises the third-party
        /// registry at that point, before any scan or install can run.
        /// </summary>
        private static readonly ThirdPartyMngr Object = new ThirdPartyMngr();
        /// <summary>
        /// Static, so every call to WritePatchMetadata and ReadPatchMetadata shares it. Within this
        /// process a read never runs while a batch is being written, so it never sees part of a
        /// batch.
        /// </summary>
        private static readonly object MetadataLock = new object();
        private readonly AgentLog _logger;

        public static ThirdPartyMngr Instance
        {
            get { return Object; }
        }

        private ThirdPartyMngr()
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof(ThirdPartyMngr)));
            _logger.SetRegularLayout(new PatternLayout("[%thread] %d %-5p %m%n"));
            _logger.SetTraceLayout(new PatternLayout("[%thread] %d <<*>> %m%n"));
            _logger.Trace("<---------------------------- ThirdPartyManager Started ------------------------->");
            ThirdPartyRegistry.Init();
        }

        /// <summary>
        /// Full path of the tool inside PatchThisDir. Its existence gates ScanPatches, and
        /// RefreshPatchThis copies over it.
        /// </summary>
        private static string ToolPath
        {
            get { return Path.Combine(PatchThisDir, ToolName); }
        }

        #region Metadata archive

        /// <summary>
        /// Writes each patch to "&lt;guid&gt;.xml" in the metadata folder, replacing an older copy.
        /// </summary>
        public void WritePatchMetadata(Dictionary<string, PatchMetadata> metadata)
        {
            lock (MetadataLock)
            {
                // The folder is created on demand, so the first write succeeds even when nothing
                // has been archived yet.
                if (!Directory.Exists(PatchMetadataDir))
                {
                    Directory.CreateDirectory(PatchMetadataDir);
                }

                int written = 0;
                // The dictionary key names the file, not anything inside the value, so writing the
                // same key again overwrites the earlier copy.
                foreach (KeyValuePair<string, PatchMetadata> item in metadata)
                {
                    // A failing item is logged and skipped so that one bad entry does not stop the
                    // rest; five items with one failure log "Wrote 4 of 5".
                    try
                    {
                        PatchMetadata.SerializeToFile(MetadataFile(item.Key), item.Value);
                        written++;
                    }
                    catch (Exception ex)
                    {
                        if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.WritePatchMetadata => Failed to write {0}. {1}", item.Value, ex);
                    }
                }
                _logger.TraceFormat("Wrote {0} of {1} patch metadata files", written, metadata.Count);
            }
        }

        /// <summary>
        /// Every archived patch, keyed by its GUID. Unreadable files are logged and left out; a
        /// missing folder gives an empty list.
        /// </summary>
        public SortedList<string, Metadata> ReadPatchMetadata()
        {
            var result = new SortedList<string, Metadata>();
            lock (MetadataLock)
            {
                if (!Directory.Exists(PatchMetadataDir))
                {
                    return result;
                }

                // Every .xml file in the folder is read, not only files named after a GUID.
                foreach (string file in Directory.GetFiles(PatchMetadataDir, "*.xml"))
                {
                    try
                    {
                        PatchMetadata data = PatchMetadata.DeserializeFromFile(file);
                        // The key is the Guid stored inside the file, not the file name. A file
                        // without a Guid is dropped, and when two files share a Guid the one read
                        // last wins.
                        if (!string.IsNullOrEmpty(data.Guid))
                        {
                            result[data.Guid] = data;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.ReadPatchMetadata => Failed to read {0}. {1}", file, ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The path is PatchMetadataDir followed directly by the GUID and ".xml", so the folder
        /// value is expected to end with a separator.
        /// </summary>
        private static string MetadataFile(string guid)
        {
            return PatchMetadataDir + guid + ".xml";
        }
        #endregion

        #region Scan

        /// <summary>
        /// Runs the tool's scan and returns the third-party patches it reports. Without the tool
        /// the list is empty. The third-party registry is trimmed to the patches found installed.
        /// </summary>
        public List<ThirdPartyPatch> ScanPatches()
        {
            var patches = new List<ThirdPartyPatch>();
            // Without the tool there is nothing to run, so an empty list is returned and the
            // registry is left untouched.
            if (!File.Exists(ToolPath))
            {
                _logger.TraceFormat("Third party patch tool not present [{0}]. No third party scan", ToolPath);
                return patches;
            }

            string scanFile = Path.Combine(PatchThisDir, ScanFileName);
            // An old scan file is removed first. A run that exits with 0 but writes no output is
            // then caught by the check below, instead of stale results being read.
            if (File.Exists(scanFile))
            {
                File.Delete(scanFile);
            }

            // The file path is quoted so that a PatchThisDir containing spaces reaches the tool as
            // one argument.
            int exitCode = RunTool("/scan \"" + scanFile + "\"");
            // A non-zero exit code (including -1 from a failed start or a timeout) or a missing
            // output file ends the scan with an empty list, again without touching the registry.
            if (exitCode != 0 || !File.Exists(scanFile))
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.ScanPatches => Scan failed. Exit code [{0}]", exitCode);
                return patches;
            }

            var doc = new XmlDocument();
            // An output file that is not well-formed XML throws here, and the exception leaves
            // this method.
            doc.Load(scanFile);
            var installed = new List<string>();
            // "//Vendor" finds Vendor elements at any depth. Each one's Patch children are read
            // with the vendor's Name, or with an empty name when the attribute is absent.
            foreach (XmlNode vendor in doc.SelectNodes("//Vendor"))
            {
                XmlAttribute vendorName = vendor.Attributes["Name"];
                foreach (XmlNode node in vendor.SelectNodes("Patch"))
                {
                    // Each entry is parsed on its own, so a malformed one is logged and skipped
                    // and the rest of the scan is kept.
                    try
                    {
                        var patch = new ThirdPartyPatch(node.Attributes, vendorName == null ? string.Empty : vendorName.Value);
                        patches.Add(patch);
                        // Versions compare field by field: installed 2.1.0 against latest 2.0.5
                        // counts as installed, while 2.0.5 against 2.1.0 does not. The patch has
                        // already been added above, so if either version fails to parse it stays
                        // in the returned list but is not counted as installed.
                        if (Version.Parse(patch.InstalledVersion) >= Version.Parse(patch.LatestVersion))
                        {
                            installed.Add(patch.PatchGuid);
                        }
                        _logger.TraceFormat("({0}) {1}", patches.Count, patch.MergedStringsForDto);
                    }
                    catch (Exception ex)
                    {
                        if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.ScanPatches => Skipping malformed patch entry {0}. {1}", node.OuterXml, ex.Message);
                    }
                }
            }

            // Only GUIDs whose installed version has reached the latest one are handed to the
            // registry.
            ThirdPartyRegistry.UpdateThirdPartyRegistry(installed);
            return patches;
        }
        #endregion

        #region Install / Uninstall

        /// <summary>
        /// Installs the approved third-party patches with their downloaded files. Each patch gets
        /// its error text; a successful install is recorded in the third-party registry.
        /// </summary>
        public void InstallPatches(List<Metric> approvals, bool immediateAction)
        {
            // Pending has already dropped entries that are not third-party, entries that are
            // complete and, on an immediate pass, scheduled ones.
            foreach (Metric metric in Pending(approvals, Install, immediateAction))
            {
                _logger.TraceFormat("Title[{0}] Guid[{1}] Revision[{2}]", metric.Title, metric.Guid, metric.Revision);

                var files = new List<string>();
                if (metric.IndexedFileInfo != null)
                {
                    // Sorting by index fixes the order in which the files follow the GUID on the
                    // tool's command line.
                    metric.IndexedFileInfo.Sort(new IndexedFileInfo.ComparerByIndex());
                    foreach (IndexedFileInfo info in metric.IndexedFileInfo)
                    {
                        // Only files that are marked archived and still exist on disk are passed,
                        // each quoted so that a path with spaces stays one argument.
                        if (info.IsArchived && File.Exists(info.ArchivePath))
                        {
                            files.Add("\"" + info.ArchivePath + "\"");
                        }
                    }
                }

                // With no usable file the tool is not run. The error is recorded but the state is
                // left as it was, so the metric is not Complete and a later pass selects it again.
                if (files.Count == 0)
                {
                    metric.Error = "Patch is missing install files";
                    if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.InstallPatches => {0} [{1}]\n", metric.Error, metric.Title);
                    continue;
                }

                int exitCode = RunTool("/install " + metric.Guid + " " + string.Join(" ", files.ToArray()));
                // 3010 counts as success: the error is cleared and the install reboot flag on
                // InstallMngr is raised. A plain success does not clear that flag.
                if (exitCode == 0 || exitCode == ExitRebootRequired)
                {
                    metric.Error = string.Empty;
                    if (exitCode == ExitRebootRequired)
                    {
                        InstallMngr.Instance.RebootRequired = true;
                    }
                    // The registry record falls back to the title when there is no third-party
                    // name, and to an empty revision when there is none. The time is local,
                    // written in invariant year-month-day hours:minutes form.
                    new ThirdPartyRegistry(metric.Guid, metric.ThirdPartyName ?? metric.Title, metric.Revision ?? string.Empty,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Write();
                    _logger.TraceFormat("Installed {0}. Reboot:{1}\n", metric.Title, exitCode == ExitRebootRequired ? "Required" : "NotRequired");
                }
                else
                {
                    // Any other code, including -1 from RunTool, is kept as eight hex digits, so
                    // -1 reads "Exit code 0xFFFFFFFF".
                    metric.Error = "Failed to install. Exit code 0x" + exitCode.ToString("X8");
                    if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.InstallPatches => {0} [{1}]\n", metric.Error, metric.Title);
                }
                // Complete is set after every tool run, successful or not, so a failed patch is
                // not picked up by a later pass over the same list.
                metric.CurrentState = Metric.State.Complete;
            }
        }

        /// <summary>
        /// Removes the third-party patches approved for uninstall.
        /// </summary>
        public void UninstallPatches(List<Metric> approvals, bool immediateAction)
        {
            foreach (Metric metric in Pending(approvals, Uninstall, immediateAction))
            {
                _logger.TraceFormat("Title[{0}] Guid[{1}] Revision[{2}]", metric.Title, metric.Guid, metric.Revision);

                // Uninstall passes only the GUID. No files are needed, and the third-party
                // registry is not updated here.
                int exitCode = RunTool("/uninstall " + metric.Guid);
                if (exitCode == 0 || exitCode == ExitRebootRequired)
                {
                    metric.Error = string.Empty;
                    if (exitCode == ExitRebootRequired)
                    {
                        // An uninstall restart raises its own flag, UninstallNeedsReboot, not the
                        // install one.
                        InstallMngr.Instance.UninstallNeedsReboot = true;
                    }
                    _logger.TraceFormat("Uninstalled {0}. Reboot:{1}\n", metric.Title, exitCode == ExitRebootRequired ? "Required" : "NotRequired");
                }
                else
                {
                    metric.Error = "Failed to uninstall. Exit code 0x" + exitCode.ToString("X8");
                    if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.UninstallPatches => {0} [{1}]\n", metric.Error, metric.Title);
                }
                metric.CurrentState = Metric.State.Complete;
            }
        }

        /// <summary>
        /// Third-party approvals of the given kind that still have to run in this pass; an
        /// immediate pass leaves the scheduled ones alone.
        /// </summary>
        private static List<Metric> Pending(List<Metric> approvals, string approval, bool immediateAction)
        {
            var result = new List<Metric>();
            foreach (Metric metric in approvals)
            {
                // Approval is compared with the requested kind by exact string equality.
                if (!metric.IsThirdParty || metric.Approval != approval || metric.CurrentState == Metric.State.Complete)
                {
                    continue;
                }

                // On an immediate pass, metrics in the OnSchedule state wait for their scheduled
                // pass. Any other state that is not Complete is taken.
                if (immediateAction && metric.CurrentState == Metric.State.OnSchedule)
                {
                    continue;
                }
                result.Add(metric);
            }
            return result;
        }
        #endregion

        #region Tool

        /// <summary>
        /// Replaces the tool in PatchThisDir with the package last downloaded into the patch
        /// management folder, so the next scan runs the new version.
        /// </summary>
        public void RefreshPatchThis()
        {
            // The downloaded package is expected in PatchManagementDir under the same file name as
            // the tool.
            string package = Path.Combine(PatchManagementDir, ToolName);
            if (!File.Exists(package))
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("ThirdPartyMngr.RefreshPatchThis => No third party patch package [{0}]", package);
                return;
            }

            try
            {
                if (!Directory.Exists(PatchThisDir))
                {
                    Directory.CreateDirectory(PatchThisDir);
                }
                // Overwrite is on, so an existing tool is replaced. A failure to copy is logged
                // and is not passed on to the caller.
                File.Copy(package, ToolPath, true);
                _logger.TraceFormat("Refreshed third party patch tool [{0}]", ToolPath);
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.RefreshPatchThis => {0}", ex);
            }
        }

        /// <summary>
        /// Runs the tool in PatchThisDir; -1 when it could not start or did not finish in time.
        /// </summary>
        private int RunTool(string arguments)
        {
            _logger.TraceFormat("{0} {1}", ToolName, arguments);
            try
            {
                // No shell and no window are used, and the working directory is the tool's own
                // folder, so relative paths the tool uses resolve against PatchThisDir.
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = PatchThisDir,
                    FileName = ToolPath,
                    Arguments = arguments
                };

                using (Process process = Process.Start(startInfo))
                {
                    // A run that passes the timeout is killed and reported as -1, the same value
                    // as a failed start, so callers cannot tell the two apart by the code.
                    if (!process.WaitForExit(ToolTimeoutMs))
                    {
                        if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.RunTool => {0} didn't finish within 30 mins", ToolName);
                        process.Kill();
                        return -1;
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Any exception from starting or waiting, such as a missing tool file, is logged
                // and turned into -1 instead of reaching the caller.
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("ThirdPartyMngr.RunTool => {0}", ex);
                return -1;
            }
        }
        #endregion
    }
}
