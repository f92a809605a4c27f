/*
 * Finds the range of the downloaded generic files catalog that applies to the running agent and
 * loads that range's backup manager entries for later lookups. PopulateRangeInfo drives the flow:
 * it gets the range through GetRangeFromCatalogFile and GetSISRange, then parses GenericFiles.xml
 * from the temp folder and stores the kept entries in RangeInfoCol. GetComponentVersion,
 * GetComponentVersionMatched and GetD2DFD only read RangeInfoCol. They therefore need
 * PopulateRangeInfo to have run first, and otherwise fall back to an empty string or null.
 * DownloadBrandingFiles stands apart and fetches one resource under a lock.
 */
using System;
using System.Collections.Generic;
using SISRepository.Xmls;
using SISRepository;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Communication;
using dradaria.agent.framework.Communication.DataStructures;
using System.Xml;

using log4net;
using System.IO;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    abstract class IntegratedBackupBaseDownloader
    {
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(IntegratedBackupMaint)), null, null);

        public string UPDATE_INSTALLER;

        /// <summary>
        /// Same name, ignoring case, as the catalog entry that PopulateRangeInfo rewrites to a
        /// GenericFiles/&lt;range&gt;/ path.
        /// </summary>
        public string LICENSEZIP = "IBConfig.zip";
        public string INSTALLER = IntegratedBackupClient.InstallerZIPFileName;
        protected string PASSWORD = "ZIP_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Backup manager entries of the matched range. It is null until PopulateRangeInfo
        /// completes, and it is replaced as a whole only when a parse finishes without an
        /// exception.
        /// </summary>
        GenericFileWithComponentInfo[] RangeInfoCol;

        /// <summary>
        /// Calls UpdateCatalogGenericFiles, then returns the first catalog range whose bounds
        /// include agentVersion, both ends inclusive. It returns null when there are no ranges or
        /// none fits. Example: with ranges 1.0–1.9 and 2.0–2.9, agent 2.5 skips the first (2.5 &gt;
        /// 1.9) and returns the second.
        /// </summary>
        private GenericFilesRange GetSISRange(Version agentVersion)
        {

            if (logger.IsInfoEnabled)
            { 
                logger.InfoFormat(" -- Downloader -- GetSISRange begin");
            }

            // Runs before the catalog object is built from the temp folder, so the ranges read
            // below come from whatever this call leaves there.
            AbstractDownloader.Instance.UpdateCatalogGenericFiles();

            //read newly downloaded catalog
            GenericFilesXml catalog = new GenericFilesXml(Utility.GetTempFolder());
            GenericFilesRange[] SISranges = catalog.RangeGet();

            GenericFilesRange range = null;

            if (SISranges != null)
            {
                foreach (GenericFilesRange sisRange in SISranges)
                {
                    if (sisRange.MinimumVersion <= agentVersion && sisRange.MaximumVersion >= agentVersion)
                    {
                        range = sisRange;
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat(" -- Downloader -- Range identified {0}-{1} for agentversion:{2}", range.MinimumVersion, range.MaximumVersion, agentVersion);
                        }
                        // Stops at the first fit, so where ranges overlap, the one earlier in
                        // catalog order wins.
                        break;
                    }
                }
            }
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat(" -- Downloader -- GetSISRange end");
            }

            return range; // return backup SIS range

        }

        /// <summary>
        /// Returns the highest ComponentVersion among BackupManager entries, compared as Version
        /// values rather than text, so 1.10 beats 1.9 because 10 &gt; 9. With no such entry, or
        /// before RangeInfoCol is filled, the loop or the final ToString throws; the catch logs a
        /// warning and the method returns EMPTY_MESSAGE.
        /// </summary>
        protected virtual string GetComponentVersion()
        {
            try
            {
                GenericFileWithComponentInfo[] infoArray = RangeInfoCol;
                Version comVersion = null;
                foreach (GenericFileWithComponentInfo info in infoArray)
                {
                    if (info.FileType.Equals("BackupManager"))
                    {
                        if (comVersion == null || comVersion < info.ComponentVersion)
                        {
                            comVersion = info.ComponentVersion;
                        }
                    }
                }
                return comVersion.ToString();
            }
            catch (System.Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat(" -- Downloader -- GetComponentVersion() Failed. Exception: {0}", e);
                }

            }
            return IntegratedBackupConsts.EMPTY_MESSAGE;
        }

        /// <summary>
        /// Looks for BackupManager entries with the given FileID whose GenericFileVersion equals
        /// VersionToBeMatched exactly as text. The loop has no break, so the last such entry in
        /// RangeInfoCol supplies the result. No match returns EMPTY_MESSAGE. An exception, such as
        /// RangeInfoCol still being null, is logged as a warning and gives the same result.
        /// </summary>
        protected virtual string GetComponentVersionMatched(string VersionToBeMatched, string FileIDStr)
        {
            try
            {
                GenericFileWithComponentInfo[] infoArray = RangeInfoCol;
                Version compVersion = null;
                foreach (GenericFileWithComponentInfo info in infoArray)
                {
                    if (info.FileType.Equals("BackupManager")  && info.FileID.Equals(FileIDStr))
                    {
                        if (info.GenericFileVersion.Equals(VersionToBeMatched))
                            compVersion = info.ComponentVersion;
                    }
                }
                if (compVersion != null)
                    return compVersion.ToString();
            }
            catch (System.Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat(" -- Downloader -- GetComponentVersion() Failed. Exception: {0}", e);
                }
                
            }
            return IntegratedBackupConsts.EMPTY_MESSAGE;
        }


        static void Main(string[] asda)
        {
        }


        /// <summary>
        /// File-ID Not unique. Hence take architecture into consideration. Return appropriate FD for correct architecture.
        /// </summary>
        public virtual FileDescription GetD2DFD(string achitec, IntegratedBackupClient.FileId Fileid)
        {
            // Returns the FileInfo of the first BackupManager entry whose FileID equals the enum
            // member's name (case-sensitive) and whose Architecture matches achitec ignoring case;
            // no match gives null.
            try
            {
                GenericFileWithComponentInfo[] infoArray = RangeInfoCol;
                foreach (GenericFileWithComponentInfo info in infoArray)
                {
                    if (info.FileType.Equals("BackupManager"))
                    {
                        if ((info.FileID.Equals(Fileid.ToString()) && (info.Architecture.Equals(achitec, StringComparison.OrdinalIgnoreCase))))
                        {
                            return info.FileInfo;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception here is logged and reported as null, the same as no match. It can
                // come from an entry with a matching FileID but a null Architecture, or from
                // RangeInfoCol not being filled yet.
                if (logger.IsErrorEnabled) logger.ErrorFormat("GetD2DFD: Caught exception: {0}", e.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Method returns appropiate range object for the range to be used for fetching 
        /// component details like Installer, Patch, License etc.
        /// </summary>
        /// <returns>GenericFilesRange component range to be used for patch upgrades and installation</returns>
        private GenericFilesRange GetRangeFromCatalogFile()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info(" -- Downloader -- UpdateGenericFilesRepository - begin");
            }

            try
            {
                GenericFilesRange range;
                // The agent's own assembly version selects the range; a string Version cannot
                // parse makes this constructor throw, which the catch below logs and rethrows.
                Version agentVersion = new Version(Utility.GetAssemblyVersion());
                range = GetSISRange(agentVersion);   //get correct product line to look up from

                // When no range fits, the GenericFiles meta file is deleted and the lookup runs
                // once more, calling UpdateCatalogGenericFiles again. A failed delete is only
                // logged, and the retry still happens.
                if (range == null)
                {
                    try
                    {
                        String metaFile = Utility.DeleteSISGenericFilesMetaFile();
                        if (logger.IsWarnEnabled)
                        {
                            logger.InfoFormat(" -- Downloader -- GenericFiles Meta file {0} was deleted successfully", metaFile);
                        }
                    }
                    catch (Exception delEx)
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat(" -- Downloader -- Failed to delete GenericFiles Meta file from repository:" + delEx.Message);
                        }
                    }
                    range = GetSISRange(agentVersion);
                }



                // Still no range after the retry is a hard failure. The throw below is logged by
                // the catch and rethrown, so PopulateRangeInfo leaves RangeInfoCol as it was.
                if (range == null)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" -- Downloader -- Range is null for agentversion:{0}", agentVersion);
                    }
                    throw new Exception(" -- Downloader -- No new version available for download for agentVersion:" + agentVersion);
                }
                return range;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error(" -- Downloader -- Exception caught in GetRangeFromCatalogFile: ", ex);
                }
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info(" -- Downloader -- UpdateGenericFilesRepository - end");
                }
            }
        }

        /// <summary>
        ///  Create the Component Application info for Branding and Installation.
        ///  List is iterated from the GenericFiles.xml file downloaded from the SIS Location.
        /// </summary>
        protected virtual void PopulateRangeInfo()
        {
            List<GenericFileWithComponentInfo> genericFileInfoList = new List<GenericFileWithComponentInfo>();
            try
            {
                // Holds the matched range's Name, not a version number; it selects the Range
                // element below and forms the folder prefix of the IBCONFIG.ZIP path.
                String agentVersion = GetRangeFromCatalogFile().Name;
                
                XmlDocument rangeXMLDocument = new XmlDocument();
                using (XmlTextReader xmlTextReader = new XmlTextReader(Utility.GetTempFolder() + @"\GenericFiles.xml"))
                {
                    // A null resolver keeps the reader from fetching external resources, such as a
                    // DTD, that the file refers to.
                    xmlTextReader.XmlResolver = null;
                    xmlTextReader.WhitespaceHandling = WhitespaceHandling.None;
                    xmlTextReader.Read();

                    rangeXMLDocument.Load(xmlTextReader);
                }

                var nodesInXml = rangeXMLDocument.SelectNodes("/GenericFiles/Range");
                foreach (XmlNode node in nodesInXml)
                {
                    // Range elements are matched by Name ignoring case; a Range element without a
                    // Name attribute makes this line throw and aborts the whole parse.
                    if (node.Attributes["Name"].Value.Equals(agentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        XmlNodeList rangeAttributes = node.ChildNodes;
                        foreach (XmlNode childrenNode in rangeAttributes)
                        {
                            GenericFileWithComponentInfo genericFileInfo = new GenericFileWithComponentInfo();
                            // Each attribute of the child is checked against every known name
                            // ignoring case. Unknown attributes are ignored, and missing ones
                            // leave the property at its default.
                            foreach (XmlAttribute attribute in childrenNode.Attributes)
                            {
                                if (attribute.Name.Equals("Version", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.GenericFileVersion = childrenNode.Attributes["Version"].Value;
                                }
                                if (attribute.Name.Equals("Type", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.FileType = childrenNode.Attributes["Type"].Value;
                                }
                                if (attribute.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.FileName = childrenNode.Attributes["Name"].Value.Trim();//file name
                                    // Drops a trailing architecture marker. Example:
                                    // "setup.zip(64)" has 13 chars, so keeping the first 13 - 4 =
                                    // 9 gives "setup.zip".
                                    if (genericFileInfo.FileName.EndsWith("(64)") || genericFileInfo.FileName.EndsWith("(32)"))
                                    {
                                        genericFileInfo.FileName = genericFileInfo.FileName.Substring(0, (genericFileInfo.FileName.Length - 4));
                                    }
                                    // Example: with range Name "R1", "IBConfig.zip" becomes
                                    // "GenericFiles/R1/IBConfig.zip", and the file name keeps its
                                    // original casing.
                                    if (genericFileInfo.FileName.Equals("IBCONFIG.ZIP", StringComparison.OrdinalIgnoreCase))
                                    {
                                        genericFileInfo.FileName = "GenericFiles/" + agentVersion + "/" + genericFileInfo.FileName;
                                    }
                                }
                                if (attribute.Name.Equals("ComponentVersion", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.ComponentVersion = new Version(childrenNode.Attributes["ComponentVersion"].Value);
                                }
                                if (attribute.Name.Equals("FileID", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.FileID = childrenNode.Attributes["FileID"].Value;
                                }
                                
                                if (attribute.Name.Equals("Checksum", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.Checksum = childrenNode.Attributes["Checksum"].Value;
                                }
                                if (attribute.Name.Equals("Size", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Int64.Parse throws on a non-numeric Size, which ends the
                                    // whole parse in the catch.
                                    genericFileInfo.Size = Int64.Parse(childrenNode.Attributes["Size"].Value);
                                }
                                if (attribute.Name.Equals("Architecture", StringComparison.OrdinalIgnoreCase))
                                {
                                    genericFileInfo.Architecture = childrenNode.Attributes["Architecture"].Value;
                                }
                            }


                            // Only backup manager entries are kept, each given a FileDescription
                            // that verifies size and checksum. A child without a Type attribute
                            // has a null FileType and makes this line throw.
                            if (genericFileInfo.FileType.Equals("BackupManager", StringComparison.OrdinalIgnoreCase))
                            {
                                genericFileInfo.SetFileDescription(true);
                                genericFileInfoList.Add(genericFileInfo);
                            }

                        }
                        rangeAttributes = null;
                    }
                }
                nodesInXml = null;
                // Assigned only after every child has been parsed, so a failure part-way keeps the
                // previous array rather than a partial one.
                RangeInfoCol = genericFileInfoList.ToArray();
            }
            catch (Exception ex)
            {
                // Every failure, including no matching range, ends here as a warning. Callers get
                // no exception and must rely on the lookups' empty or null results.
                if (logger.IsWarnEnabled)
                    logger.WarnFormat(ex.Message);
            }            

        }

        /// <summary>
        /// Shared by all calls on this instance, so only one branding download per downloader runs
        /// at a time.
        /// </summary>
        private object brandingDownloadLock = new Object();

        /// <summary>
        /// Returns true only when GetResource returns without throwing; any exception is logged at
        /// info level and becomes false.
        /// </summary>
        protected virtual bool DownloadBrandingFiles(string url)
        {
            bool isSucceed = false;
            lock (brandingDownloadLock)
            {
                try
                {
                    FileDescription f = new FileDescription(url);
                    f.VerifySizeAndChecksum = false; //do not verify size/checksum for brand

                    WorkPayload w = new WorkPayload();

                    // Each request gets a fresh WorkPayload and is made with the generic files
                    // resource path constant.
                    AbstractDownloader.Instance.GetResource(w, f, PandaOrGenericFiles.G_genericFilesResourcePath);
                }
                catch (System.Exception ex)
                {
                    if (logger.IsInfoEnabled) logger.InfoFormat(ex.Message);
                    return isSucceed;
                }
                isSucceed = true;
                return isSucceed;
            }
        }
    }
}
