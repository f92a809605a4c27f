/*
 * Handles a request to collect diagnostic files and upload them. ProcessFileRetrieval parses the
 * message XML and calls Collect for each parameter named "logtype". Collect maps the type to a
 * list of directories and files, mostly under the parent of the AppDomain base directory. Submit
 * zips those into memory and sends the bytes through ServerProxy.Instance.submitLog. For the D2D
 * type, the gathered support-log directory is deleted after submission. Errors are logged instead
 * of rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using Ionic.Zip;
using log4net;

namespace dradaria.agent.framework.xmpp
{
    public class FileSubmit
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(HttpBindClient)));

        /// <summary>
        /// Compiled once and shared. The first selects every parameter element under any parameters
        /// element, and the other two are evaluated relative to each parameter.
        /// </summary>
        private static readonly XPathExpression XPathExpressionParameter = XPathExpression.Compile("//parameters/parameter");
        private static readonly XPathExpression XPathExpressionParameterName = XPathExpression.Compile("name");
        private static readonly XPathExpression XPathExpressionParameterValue = XPathExpression.Compile("value");

        private const string LogTypeAll = "all";
        private const string LogTypeConfig = "config";
        private const string LogTypeLogs = "logs";

        public static void ProcessFileRetrieval(object msg)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessFileRetrieval: Started");
            }
            try
            {
                // Gets the XML from the message sent to the agent.
                var xml = msg.ToString();

                var reader = new StringReader(xml);
                // Prohibiting DTDs and removing the resolver means the parser will not process a
                // DTD or fetch external resources named in the message.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                var pxdoc = new XPathDocument(XmlReader.Create(reader, settings));
                var navigator = pxdoc.CreateNavigator();
                XPathNodeIterator iterator = navigator.Select(XPathExpressionParameter);
                // Each parameter is handled on its own, so two logtype parameters produce two
                // separate collections and uploads.
                while (iterator.MoveNext())
                {
                    var childNavigator = iterator.Current;
                    var name = string.Empty;
                    var value = string.Empty;

                    var iteratorName = childNavigator.Select(XPathExpressionParameterName);
                    // A parameter whose name is blank is skipped. A missing name element leaves
                    // name empty, which then fails the "logtype" comparison.
                    if (iteratorName.MoveNext())
                    {
                        name = iteratorName.Current.Value.Trim();
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }
                    }

                    var iteratorValue = childNavigator.Select(XPathExpressionParameterValue);
                    // A missing value element leaves value empty. With name "logtype", Collect("")
                    // matches no type and has no '-', so dirs stays empty and Submit sends
                    // nothing.
                    if (iteratorValue.MoveNext())
                    {
                        value = iteratorValue.Current.Value.Trim();
                        if (string.IsNullOrEmpty(value))
                        {
                            continue;
                        }
                    }

                    // The parameter name must match exactly in case, while Collect compares the
                    // type names case-insensitively.
                    if (name.Equals("logtype"))
                    {
                        Collect(value);
                    }
                }
            }
            catch (Exception e)
            {
                // Parsing errors and exceptions that escape Collect end the loop here, so later
                // parameters are not processed.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessFileRetrieval: Unexpected error: {0}", e.ToString());
                }
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessFileRetrieval: Ended");
            }
        }

        private static void Collect(string logType)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("FileSubmit: Starting processing. Log retrieval type: {0}", logType);
            }

            // The root is the parent of the base directory. For example, a base of X\bin gives
            // root X, so the config folder is X\config and the logs are in X\log.
            var appDomain = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var parentDir = appDomain.Parent;

            // Just a check in case we don't have a parent directory.
            if (parentDir == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("FileSubmit: Failed to get directory info for {0}", AppDomain.CurrentDomain.BaseDirectory);
                }
                return;
            }

            bool needClearUp = false;

            var dirs = new List<string>();
            try
            {
                if (logType.Equals(LogTypeAll, StringComparison.OrdinalIgnoreCase))
                {
                    dirs = GetAll(parentDir);
                }
                else if (logType.Equals(LogTypeConfig, StringComparison.OrdinalIgnoreCase))
                {
                    dirs = GetConfig(parentDir);
                }
                else if (logType.Equals(LogTypeLogs, StringComparison.OrdinalIgnoreCase))
                {
                    dirs = GetLog(parentDir);
                }
                else if (logType.Contains("-"))
                {
                    var splittedLog = logType.Split(new char[] {'-'});
                    if (splittedLog[1].Contains("AutomationManager") || splittedLog[1].Contains("am") || splittedLog[1].Contains("automationmanager"))
                        dirs = GetAutomationManager(parentDir);
                    else if (splittedLog[1].Contains("Upgrade") || splittedLog[1].Contains("up"))
                        dirs = GetUpgrade(parentDir);
                    else if (splittedLog[1].Contains("WUA"))
                        dirs = GetWua();
                    else if (splittedLog[1].Contains("D2D"))
                    {
                        dirs = GetD2D();
                        // Set only after GetD2D returns, so if gathering throws, no cleanup is
                        // attempted.
                        needClearUp = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("FileSubmit: Error: {0}", ex.Message);
                }
                // On any error while building the list, only the root log directory is sent.
                dirs.Add(Path.Combine(parentDir.FullName, "log"));
            }

            // Submit runs before cleanup so the D2D files are zipped before they are deleted. An
            // exception from Submit skips the cleanup and is caught in ProcessFileRetrieval.
            Submit(dirs, logType);

            if (needClearUp)
            {
                // Same directory GetD2D passed to the gatherer.
                string d2dLogDir = Utility.ApplianceBaseDirectory + "\\log\\D2DSupportLogs";
                CleanLogInfo(d2dLogDir);
            }
        }

        private static void Submit(ICollection<string> dirs, string logType)
        {
            // Nothing is zipped or sent for an empty list.
            if (dirs.Count == 0)
            {
                return;
            }

            var logStream = new MemoryStream();

            var zip = new ZipFile();
            try
            {
                foreach (var dir in dirs)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("FileSubmit: Attempting to zip directory: {0}", dir);
                    }
                    // Directories go into the archive under their own folder name. Paths that are
                    // neither a directory nor a file are warned about and skipped, so one missing
                    // entry does not stop the rest.
                    if (Directory.Exists(dir))
                    {
                        var directoryName = new DirectoryInfo(dir).Name;
                        zip.AddDirectory(dir, directoryName);
                    }
                    else if (File.Exists(dir))
                    {
                        zip.AddFile(dir);
                    }
                    else
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("FileSubmit: failed to add content: {0}", dir);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error here stops adding further entries, but whatever was already added is
                // still saved and sent.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("FileSubmit: Error compressing files: {0}", e.ToString());
                }
            }

            // Saving sits outside the try, so a failure here propagates out of Submit to the
            // caller.
            zip.Save(logStream);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("FileSubmit: Stream size: {0}", logStream.Length);
            }

            // ToArray would copy the whole stream into one array, so an oversized stream is
            // dropped with a warning instead.
            if (logStream.Length >= int.MaxValue)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("FileSubmit: Stream exceeds the maximum capacity.");
                }
                return;
            }
            var aFileBytes = logStream.ToArray();
            if (aFileBytes.Length > 0)
            {
                try
                {
                    // Upload failures are only logged, and Collect still goes on to the D2D
                    // cleanup.
                    ServerProxy.Instance.submitLog(logType, aFileBytes);
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("FileSubmit: Error submitting compressed files: {0}", e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The "all" type combines the config folder with everything GetLog returns.
        /// </summary>
        private static List<string> GetAll(DirectoryInfo parentDir)
        {
            var dirs = new List<string> { Path.Combine(parentDir.FullName, LogTypeConfig) };
            var logDirPath = GetLog(parentDir);
            dirs.AddRange(logDirPath);

            return dirs;
        }

        private static List<string> GetConfig(DirectoryInfo parentDir)
        {
            var dirs = new List<string> { Path.Combine(parentDir.FullName, LogTypeConfig) };
            return dirs;
        }

        /// <summary>
        /// The log folder is not checked for existence here; Submit does that check.
        /// Patch-management files are added only when present.
        /// </summary>
        private static List<string> GetLog(DirectoryInfo parentDir)
        {
            var dirs = new List<string> { Path.Combine(parentDir.FullName, "log") };
            var patchManagementFolder = GetPatchManagement();
            dirs.AddRange(patchManagementFolder);

            return dirs;
        }

        private static List<string> GetAutomationManager(DirectoryInfo parentDir)
        {
            var dirs = new List<string> { Path.Combine(parentDir.FullName, @"Temp\Script\AutomationManager") };
            return dirs;
        }

        /// <summary>
        /// Upgrade collection takes the log.bak folder under the root plus two named log files in
        /// the user's temp directory.
        /// </summary>
        private static List<string> GetUpgrade(DirectoryInfo parentDir)
        {
            var dirs = new List<string>();
            var path = Path.Combine(parentDir.FullName, "log.bak");
            dirs.Add(path);
            path = Path.Combine(Path.GetTempPath(), "SeldaRex.log");
            dirs.Add(path);
            path = Path.Combine(Path.GetTempPath(), "SellaZo.log");
            dirs.Add(path);
            return dirs;
        }

        private static List<string> GetWua()
        {
            var dirs = new List<string>();
            // %SystemDrive% is expanded first, so on a system drive of C: this yields
            // C:\Windows\WindowsUpdate.log.
            var path = Path.Combine(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\Windows"), "WindowsUpdate.log");
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("FileSubmit: Getting logs from: {0}", path);
            }
            dirs.Add(path);
            return dirs;
        }

        /// <summary>
        /// A null or empty cache folder gives an empty list. Otherwise only those of the three
        /// known files that exist are returned.
        /// </summary>
        private static IEnumerable<string> GetPatchManagement()
        {
            var logFiles = new List<string>();
            string cachePath = Utility.GetPatchManagementFolder();

            if (string.IsNullOrEmpty(cachePath))
                return logFiles;

            string fileName = Path.Combine(cachePath, "approvals.xml");
            if (File.Exists(fileName))
                logFiles.Add(fileName);

            fileName = Path.Combine(cachePath, @"ThirdPartyPatch\ThirdPartyPatch.log");
            if (File.Exists(fileName))
                logFiles.Add(fileName);

            fileName = Path.Combine(cachePath, @"ThirdPartyPatch\config.xml");
            if (File.Exists(fileName))
                logFiles.Add(fileName);

            return logFiles;
        }

        private static List<string> GetD2D()
        {
            string d2dLogDir = Utility.ApplianceBaseDirectory + "\\log\\D2DSupportLogs";
            // The returned list is exactly what Submit zips for the D2D type.
            return GatherD2DLogs.Execute(d2dLogDir, Logger);
        }

        /// <summary>
        /// Only top-level files are deleted. If subdirectories remain, Directory.Delete throws, and
        /// that failure, like any other, is only logged.
        /// </summary>
        private static void CleanLogInfo(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    return;
                }
                string[] files = Directory.GetFiles(dir);
                foreach (string file in files)
                {
                    File.Delete(file);
                }
                Directory.Delete(dir);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Fail to delete D2D log file. Exception: {0}", e.ToString()); 
                }
            }
        }
    }
}
