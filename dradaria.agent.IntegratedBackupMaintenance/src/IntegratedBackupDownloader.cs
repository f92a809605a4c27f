/*
 * Fetches the backup client's installer, update package and license zip described by the file
 * descriptions from the inherited GetD2DFD, then places them in the integrated backup directory.
 * Each download method takes the shared downloadLock, decides from the installed version whether a
 * download is needed, reuses a local copy whose SHA1 checksum matches the description, and
 * otherwise downloads through AbstractDownloader before copying the file into place. The version
 * getters turn description versions into four-part Version objects without taking any lock.
 * Callers use the single Instance; download methods report results as DownLoadStatus values and
 * turn exceptions into Failed.
 */
using System;
using dradaria.agent.framework.Communication;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.util;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Downloader class
    /// </summary>
    class IntegratedBackupDownloader : IntegratedBackupBaseDownloader
    {
        #region Methods

        //private constructor to prevent instantiation outside this class
        private IntegratedBackupDownloader() { }
        /// <summary>
        /// Serializes DownloadInstaller, DownloadUpdateInstaller and DownloadLicenseFile, so only
        /// one of them works on the backup directory and temp folder at a time.
        /// </summary>
        private object downloadLock = new object();
        /// <summary>
        /// Separate from downloadLock, so a recache does not wait for a running download.
        /// </summary>
        private object RacacheGenericFileLock = new object();

        /// <summary>
        /// Re-cache File Descriptions
        /// </summary>
        public void ReCacheGenericFileInfo()
        {
            if (IntegratedBackupDownloader.logger.IsDebugEnabled)
            {
                IntegratedBackupDownloader.logger.DebugFormat(" -- Downloader -- ReCacheGenericFileInfo().....");
            }
            // The lock guards only the inherited PopulateRangeInfo; concurrent recaches run one
            // after the other.
            lock (RacacheGenericFileLock)
            {
                base.PopulateRangeInfo();
            }
            if (IntegratedBackupDownloader.logger.IsDebugEnabled)
            {
                IntegratedBackupDownloader.logger.DebugFormat(" -- Downloader -- ReCacheGenericFileInfo() Completed.");
            }
        }

        /// <summary>
        /// Downloads the D2D Installer for the given architecture when it is missing or older than the version on SIS.
        /// </summary>
        /// <param name="CurrentVersion">Version of the installed backup client or NULL if absent</param>
        /// <returns>DownLoadStatus enumeration</returns>
        public IntegratedBackupDownloadValidator.DownLoadStatus DownloadInstaller(Version CurrentVersion, bool UpgradeEnabled, bool Is_x64)
        {
            lock (downloadLock)
            {
                try
                {
                    if (UpgradeEnabled)
                    {
                        // Changes a setting on the shared DownloaderConfig instance whenever
                        // upgrades are enabled; nothing in this class sets it back to false.
                        DownloaderConfig.Instance.DeleteGenericFiles = true;
                    }

                    //get resource descriptions
                    FileDescription installerFD = base.GetD2DFD(Is_x64 ? "x64" : "x86", IntegratedBackupClient.FileId.Installer);

                    // A missing description or version ends the call as Failed before any file
                    // work; an unparsable version string throws later inside the try and also
                    // gives Failed.
                    if (installerFD == null)
                    {
                        return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                    }
                    if (installerFD.Version == null)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" -- Downloader -- D2D Installer version on SIS is NULL");
                        }
                        return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                    }
                    // Set on every call before the description is passed to GetResource.
                    installerFD.VerifySizeAndChecksum = true;
                    if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                    {
                        IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer version on SIS is {0}", installerFD.Version);
                    }
                    if (CurrentVersion != null)
                    {
                        if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                        {
                            IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer version on Agent is {0}", CurrentVersion.ToString());
                        }
                        else if (IntegratedBackupDownloader.logger.IsWarnEnabled)
                        {
                            IntegratedBackupDownloader.logger.WarnFormat(" -- Downloader -- Passed in D2D version object was NULL");
                        }
                    }
                    //if CurrentVersion is smaller then SIS, install/upgrade the D2D Agent.
                    if ((CurrentVersion == null) || (CurrentVersion < new Version(installerFD.Version) 
                        && UpgradeEnabled)
                        || (CurrentVersion == new Version("0.0.0.0")))
                    {
                        //proceed to step 2
                        FileInfo fileInfo = VerifyIfLocallyPresent(INSTALLER, installerFD.Checksum);

                        // Null means neither the backup directory nor the temp folder holds a file
                        // with the expected checksum, so it must be fetched.
                        if (fileInfo == null)
                        {
                            if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                            {
                                IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer is being downloaded");
                            }

                            WorkPayload work = new WorkPayload();
                            if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                                IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer Download start time:{0}", DateTime.Now);
                            // MoveToIntegratedBackupDir then reads the result from
                            // installerFD.LocalPath; an exception here skips the move and the
                            // catch returns Failed.
                            AbstractDownloader.Instance.GetResource(work, installerFD, PandaOrGenericFiles.Generic);
                            if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                                IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer Download end time:{0}", DateTime.Now);

                            // Saved under the fixed INSTALLER name, the same name
                            // VerifyIfLocallyPresent looks for on the next call.
                            MoveToIntegratedBackupDir(installerFD.LocalPath, INSTALLER);
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                                logger.InfoFormat(" -- Downloader -- D2D Installer is already available at: {0}", fileInfo.FullName);
                        }
                    }
                    else
                    {
                        if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                        {
                            IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer is up-to-date");
                        }
                        // NotRequired is returned without touching any file, even when no
                        // installer is present locally.
                        return IntegratedBackupDownloadValidator.DownLoadStatus.NotRequired;
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(e.Message);
                    }
                    // Only the message is logged, so the stack trace is lost. Any exception
                    // gives Failed.
                    return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                }
                // Reached both after a fresh download and when a verified local copy was found.
                return IntegratedBackupDownloadValidator.DownLoadStatus.Success;
            } //lock
        }

        /// <summary>
        /// Same flow as DownloadInstaller, but uses the architecture-neutral All description of the
        /// update package and names the local file after the last segment of its resource path.
        /// </summary>
        public IntegratedBackupDownloadValidator.DownLoadStatus DownloadUpdateInstaller(Version CurrentVersion, bool UpgradeEnabled, bool Is_x64)
        {
            lock (downloadLock)
            {
                try
                {
                    if (UpgradeEnabled)
                    {
                        DownloaderConfig.Instance.DeleteGenericFiles = true;
                    }

                    //get resource descriptions
                    FileDescription installerFD = base.GetD2DFD("All", IntegratedBackupClient.FileId.Update);

                    if (installerFD == null)
                    {
                        return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                    }
                    if (installerFD.Version == null)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" -- Downloader -- D2D Installer version on SIS is NULL");
                        }
                        return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                    }
                    installerFD.VerifySizeAndChecksum = true;
                    if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                    {
                        IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer version on SIS is {0}", installerFD.Version);
                    }
                    if (CurrentVersion != null)
                    {
                        if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                        {
                            IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer version on Agent is {0}", CurrentVersion.ToString());
                        }
                        else if (IntegratedBackupDownloader.logger.IsWarnEnabled)
                        {
                            IntegratedBackupDownloader.logger.WarnFormat(" -- Downloader -- Passed in D2D version object was NULL");
                        }
                    }
                    //if CurrentVersion is smaller then SIS, install/upgrade the D2D Agent.
                    if ((CurrentVersion == null) || (CurrentVersion < new Version(installerFD.Version) 
                        && UpgradeEnabled)
                        || (CurrentVersion == new Version("0.0.0.0")))
                    {
                        //proceed to step 2
                        if (installerFD.ResourcePath != null)
                        {
                            // Keeps the text after the last '/': a resource path of a/b/patch.exe
                            // gives patch.exe, and a path without '/' is kept whole because
                            // LastIndexOf returns -1. When ResourcePath is null, UPDATE_INSTALLER
                            // keeps the value it already had.
                            UPDATE_INSTALLER = installerFD.ResourcePath.Remove(0, installerFD.ResourcePath.LastIndexOf("/") + 1); 
                        }
                        FileInfo fileInfo = VerifyIfLocallyPresent(UPDATE_INSTALLER, installerFD.Checksum);

                        if (fileInfo == null)
                        {
                            if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                            {
                                IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer is being downloaded");
                            }

                            WorkPayload work = new WorkPayload();
                            if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                                IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer Download start time:{0}", DateTime.Now);
                            AbstractDownloader.Instance.GetResource(work, installerFD, PandaOrGenericFiles.Generic);
                            if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                                IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer Download end time:{0}", DateTime.Now);

                            // Uses the name just derived, so the next call's
                            // VerifyIfLocallyPresent looks for the same name.
                            MoveToIntegratedBackupDir(installerFD.LocalPath, UPDATE_INSTALLER);
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                                logger.InfoFormat(" -- Downloader -- D2D Installer is already available at: {0}", fileInfo.FullName);
                        }
                    }
                    else
                    {
                        if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                        {
                            IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- D2D Installer is up-to-date");
                        }
                        return IntegratedBackupDownloadValidator.DownLoadStatus.NotRequired;
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(e.Message);
                    }
                    return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                }
                return IntegratedBackupDownloadValidator.DownLoadStatus.Success;
            }
        }

        /// <summary>
        /// Move the downloaded native installer to Integrated Backup directory
        /// </summary>
        /// <param name="src">Path of installer source file</param>
        private void MoveToIntegratedBackupDir(string src, string FileName)
        {
            try
            {
                // Destination is the backup directory plus the given file name, joined with a
                // backslash.
                string dest = IntegratedBackupDownloadValidator.GetIntegratedBackupDir() + @"\" + FileName;
                if (logger.IsInfoEnabled)
                    logger.InfoFormat(" -- Downloader -- Moving D2D Installer to: {0}", dest);

                // Copy with overwrite followed by a delete replaces an existing installer of the
                // same name, which File.Move would refuse.
                File.Copy(src, dest, true);

                //try to delete source file
                try { File.Delete(src); }
                catch (Exception e)
                {
                    // A leftover source file is only logged at debug level, since the installer
                    // already reached its destination.
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat(" -- Downloader -- Filedelete failed on {0}. This will not cause any installation failure. Exception: {1}", src, e);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and rethrown, so callers report Failed when the installer
                // never reached the backup directory.
                if (logger.IsInfoEnabled)
                    logger.InfoFormat(" -- Downloader -- Failed to move the installer to dir:{0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Looks first in the backup directory, then searches the whole agent temp folder for a
        /// file of the same name, comparing SHA1 checksums case-insensitively with the
        /// description's checksum. Returns the matching file or null.
        /// </summary>
        private FileInfo VerifyIfLocallyPresent(string filename, string checkSumSIS)
        {
            string integratedBackupDir = IntegratedBackupDownloadValidator.GetIntegratedBackupDir() + @"\" + filename;

            if (logger.IsInfoEnabled)
                logger.InfoFormat(" -- Downloader -- Checking if installer is present at:{0}", integratedBackupDir);

            if (File.Exists(integratedBackupDir))
            {
                if (logger.IsInfoEnabled)
                    logger.InfoFormat(" -- Downloader -- Installer is present verifying checksum");

                // This first check sits outside the try, so an error while hashing the backup copy
                // propagates to the calling download method, which returns Failed.
                string checkSumInstalled = SHA1Helper.ComputeFileChecksum(integratedBackupDir);
                if (String.Compare(checkSumInstalled, checkSumSIS, true) == 0)
                {
                    if (logger.IsInfoEnabled)
                        logger.InfoFormat(" -- Downloader -- Installer is valid.");

                    return new FileInfo(integratedBackupDir);
                }
            }

            if (logger.IsInfoEnabled)
                logger.InfoFormat(" -- Downloader -- Checking if installer is present at:{0}", "Agent's temp dir.");

            try
            {
                DirectoryInfo directory = new DirectoryInfo(Utility.GetTempFolder());
                // Recursive search by exact file name; each match is hashed in turn and the first
                // one whose checksum matches is used.
                FileInfo[] files = directory.GetFiles(filename, SearchOption.AllDirectories);

                if (logger.IsInfoEnabled)
                    logger.InfoFormat(" -- Downloader -- Found {0} matching entries", files.Length);

                FileInfo licenseZip = null;
                for (int i = 0; i < files.Length; i++)
                {
                    licenseZip = files[i];
                    if (logger.IsDebugEnabled)
                        logger.Debug(" -- Downloader -- Found:" + licenseZip.FullName);

                    string checkSumInstalled = SHA1Helper.ComputeFileChecksum(licenseZip.FullName);
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat(" -- Downloader -- Comparing checksum:{0}/{1}", checkSumInstalled, checkSumSIS);

                    if (String.Compare(checkSumInstalled, checkSumSIS, true) == 0)
                    {
                        if (logger.IsInfoEnabled)
                            logger.InfoFormat(" -- Downloader -- Moving installer {0} to {1}", licenseZip.FullName, integratedBackupDir);

                        // Moves the match into the backup directory. If a file of that name
                        // already sits there with a wrong checksum, File.Move throws, the catch
                        // logs it and null is returned, so the caller downloads and then
                        // overwrites it by copy.
                        File.Move(licenseZip.FullName, integratedBackupDir);

                        // The returned FileInfo was built before the move, so its FullName still
                        // names the temp-folder path.
                        return licenseZip;
                    }
                    else
                    {
                        if (logger.IsDebugEnabled)
                            logger.Debug(" -- Downloader -- Checksum failed for:" + licenseZip.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                    logger.Error(" -- Downloader -- Failed to verify if installer is already download:" + e.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(" -- Downloader -- " + filename + " will be downloaded.");
            // Null sends the caller to download.
            return null;
        }
        /// <summary>
        /// Gets the license zip from the All configuration description, downloading it only when
        /// the description reports it is not valid, then unpacks the named entry.
        /// VersionToBeApplied carries the description's version on success and stays empty
        /// otherwise.
        /// </summary>
        public IntegratedBackupDownloadValidator.DownLoadStatus DownloadLicenseFile(string fileName, IntegratedBackupDownloadValidator.LicenseType LicenseType, out string VersionToBeApplied)
        {
            lock (downloadLock)
            {
                // Assigned first so the out parameter has a value on every return path, including
                // the catch.
                VersionToBeApplied = "";
                try
                {
                    //get resource descriptions
                    FileDescription configFD = base.GetD2DFD("All", IntegratedBackupClient.FileId.Config);
                    // If GetD2DFD returned null this line throws, and the catch turns it into
                    // Failed.
                    configFD.VerifySizeAndChecksum = true;
                    if (!configFD.IsValid)
                    {
                        // Passes PandaOrGenericFiles.Panda, where the installer downloads pass
                        // Generic.
                        AbstractDownloader.Instance.GetResource(new WorkPayload(), configFD, PandaOrGenericFiles.Panda);
                    }
                    else
                    {
                        if (IntegratedBackupDownloader.logger.IsInfoEnabled)
                        {
                            IntegratedBackupDownloader.logger.InfoFormat(" -- Downloader -- License file {0} Found and Valid - Skip Download ", configFD.LocalPath);
                        }
                    }

                    DirectoryInfo directory = new DirectoryInfo(Utility.GetTempFolder());
                    DirectoryInfo[] temp_files = directory.GetDirectories();

                    FileInfo licenseZip = null;
                    // Only the presence of the local zip decides success; UnzipLicenseFile logs
                    // its own errors and does not throw, so a failed extraction still returns
                    // Success.
                    if (File.Exists(configFD.LocalPath))
                    {
                        licenseZip = new FileInfo(configFD.LocalPath);
                        if (logger.IsInfoEnabled)
                            logger.Info(" -- Downloader -- Found:" + licenseZip.FullName);
                        UnzipLicenseFile(fileName, licenseZip);
                    }
                    if (licenseZip == null)
                    {
                        if (logger.IsInfoEnabled)
                            logger.InfoFormat(" -- Downloader -- Failed to download D2D license files. License zip was NULL. File name: {0}", fileName);
                        return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                    }
                    // Taken from the description, not from the extracted files.
                    VersionToBeApplied = configFD.Version;
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                        logger.ErrorFormat(" -- Downloader -- Failed to download D2D license files {0}", e.Message);
                    return IntegratedBackupDownloadValidator.DownLoadStatus.Failed;
                }
                return IntegratedBackupDownloadValidator.DownLoadStatus.Success;
            } //lock
        }

        /// <summary>
        /// Two-level extraction: the password-protected outer zip yields the entry named fileName
        /// into the OLF directory, that entry is opened as a zip and fully extracted into the same
        /// directory, and then the inner zip is deleted. Existing files are overwritten.
        /// </summary>
        private void UnzipLicenseFile(string fileName, FileInfo licenseZip)
        {
            try
            {
                Ionic.Zip.ZipFile licenseMCInnerZip = new Ionic.Zip.ZipFile(licenseZip.FullName);
                licenseMCInnerZip.Password = PASSWORD;
                // If the outer zip has no entry named fileName, the indexer gives null and the
                // call throws, which the catch below logs.
                licenseMCInnerZip[fileName].Extract(IntegratedBackupDownloadValidator.GetIntegratedBackupOLFDir(), Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                licenseMCInnerZip.Dispose();

                string inner = Path.Combine(IntegratedBackupDownloadValidator.GetIntegratedBackupOLFDir(), fileName);
                Ionic.Zip.ZipFile innerZip = new Ionic.Zip.ZipFile(inner);
                innerZip.ExtractAll(IntegratedBackupDownloadValidator.GetIntegratedBackupOLFDir(), Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                innerZip.Dispose();

                if (File.Exists(inner))
                {
                    File.Delete(inner);
                }
            }
            catch (System.Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" -- Downloader -- ExtractFiles: Extract files failed. Exception: {0}", e);
                }
            }

        }

        //Get version from SIS match by arch
        public Version GetInstallerSISVersion(bool Is_x64)
        {
            // Same architecture choice as DownloadInstaller; unlike GetPatchSISVersion, this
            // throws when the description or its version is missing.
            FileDescription installerFD = base.GetD2DFD(Is_x64 ? "x64" : "x86", IntegratedBackupClient.FileId.Installer);
            if (installerFD == null || installerFD.Version == null)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" -- Downloader -- D2D Installer version on SIS is NULL");
                }
                throw new Exception(" -- Downloader -- Failed to get version info.");
            }

            return new Version(FormatAsRegularVersion(installerFD.Version));
        }

        public Version GetPatchSISVersion()
        {
            FileDescription installerFD = base.GetD2DFD("All", IntegratedBackupClient.FileId.Update);
            if (installerFD == null || installerFD.Version == null)
            {
                // Null rather than an exception when no update package is described.
                return null;
            }

            return new Version(FormatAsRegularVersion(installerFD.Version));
        }

        /// <summary>
        /// Appends one .0 when there are fewer than four dot-separated parts: 16.0.1128 becomes
        /// 16.0.1128.0, while 16.0 becomes only 16.0.0. Four or more parts pass unchanged.
        /// </summary>
        private string FormatAsRegularVersion(string InputVer)
        {
            if (InputVer.Split(new char[] { '.' }).Length < 4)
            {
                return InputVer + ".0";
            }
            return InputVer;
        }

        public Version GetLicenseFileSISVersion()
        {
            //get resource descriptions
            FileDescription configFD = base.GetD2DFD("All", IntegratedBackupClient.FileId.Config);
            // Throws when the configuration description or its version is missing, like
            // GetInstallerSISVersion.
            if (configFD == null || configFD.Version == null)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error(" -- Downloader -- D2D Installer version on SIS is NULL");
                }
                throw new Exception(" -- Downloader -- Failed to get version info.");
            }
            return new Version(FormatAsRegularVersion(configFD.Version));
        }

        public string GetInstalledComponentVersion()
        {
            return base.GetComponentVersion();
        }

        /// <summary>
        /// Builds a four-part string before matching: a Version parsed from three parts has
        /// Revision -1, so 16.0.1128 becomes 16.0.1128.0; a null version becomes 0.0.0.0.
        /// </summary>
        public string GetInstalledComponentVersion(Version InstalledVer, string FileIDStr)
        {
            string InputVer = "0.0.0.0";
            if (InstalledVer != null && InstalledVer.Revision == -1)
            { //version number 4-4-4 filling with zero.
                InputVer = InstalledVer.ToString() + ".0";
            }
            else if (InstalledVer != null)
            {
                InputVer = InstalledVer.ToString();
            }
            return base.GetComponentVersionMatched(InputVer, FileIDStr);
        }

        //Singleton instance
        public static readonly IntegratedBackupDownloader Instance = new IntegratedBackupDownloader();
        /// <summary>
        /// Initialized after Instance in textual order, so the private constructor must not use
        /// logger, which is still null while Instance is created. The log category is
        /// IntegratedBackupMaint.
        /// </summary>
        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(IntegratedBackupMaint)));
        #endregion
    }
}
