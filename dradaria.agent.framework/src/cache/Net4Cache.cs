/*
 * Keeps .NET Framework 4 installer files available in the probe share folder and the repository
 * folder. A timer drives the work, firing one minute after the singleton is created and then every
 * half hour. Each run looks for each installer named by Net4MetaData in the share, repository,
 * temp and cache folders and discards copies that fail the version and size checks. It links or
 * moves a valid copy into place, or downloads into the cache when there is none. Downloads try the
 * metadata URL, then the URL after refreshing metadata from server configuration, then a server
 * download path. Once every installer is in the share folder the timer is disposed, and ReRun can
 * start it again.
 */
using System;
using System.IO;
using System.Threading;
using log4net;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using System.Diagnostics;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Download interval
    /// .Net4 installer check interval
    ///net4 installer filesize
    ///net4 installer version
    ///net4 install filename
    ///net4 installer actual path
    /// </summary>
    public class Net4Cache
    {
        /// <summary>
        /// Created when the class is first used, which also starts the timer in the constructor.
        /// </summary>
        public static readonly Net4Cache Instance = new Net4Cache();
        private readonly AgentLog logger;
        private System.Threading.TimerCallback timerDelegate;
        private System.Threading.Timer timer;
        /// <summary>
        /// Holds installer names, URLs, sizes and checksums; GetNetInfoFromServer fills it, and
        /// Run, AttemptDownload and IsFileSizeGood read it.
        /// </summary>
        private Net4MetaData net4data = new Net4MetaData();
        /// <summary>
        /// Probe share folder where each installer must end up for Run to count it as done.
        /// </summary>
        private string net4LocalPath;
        /// <summary>
        /// Timer period and first delay in milliseconds: 1,800,000 and 60,000.
        /// </summary>
        private long HALF_HOUR = 30 * 60 * 1000;//30 min
        private long MINUTE = 60 * 1000;
        /// <summary>
        /// Set when Run disposes the timer after all installers are present; ReRun checks it so it
        /// creates a new timer only when the old one is gone.
        /// </summary>
        private bool timerStopped = false;

        private Net4Cache()
        {
            timerDelegate = new System.Threading.TimerCallback(TimerCallBack);
            // Starting the timer in the constructor means that building Instance schedules the
            // first Run one minute later and then one every 30 minutes.
            timer = new System.Threading.Timer(timerDelegate, new object(), MINUTE, HALF_HOUR);
            // Combining a one-element array returns that element unchanged, so this is just the
            // probe share folder.
            net4LocalPath = System.IO.Path.Combine(new string[] { Utility.GetProbeShareFolder() });
            logger = new AgentLog(LogManager.GetLogger(typeof(NAgentCache)));
        }

        /// <summary>
        /// Has no effect while the timer is still running; after Run has stopped it, a new timer
        /// fires after 1 ms and then every half hour.
        /// </summary>
        public void ReRun()
        {
            logger.Trace("=========Net4cache timer Rerun");
            if (timerStopped)
            {
                timer = new System.Threading.Timer(timerDelegate, new object(), 1, HALF_HOUR);
                timerStopped = false;
            }
        }


        /// <summary>
        /// Fetches the DotNet4 entry from the AgentCaching key space and loads it into net4data.
        /// Returns false when the call throws, returns nothing, or parsing fails. With a null or
        /// empty result, configs[0] throws inside the second try and is caught, so
        /// GetNetCachingData runs only on a non-empty array. Values already in net4data stay for
        /// keys the reply lacks.
        /// </summary>
        internal bool GetNetInfoFromServer()
        {
            bool retVal = true;
            string[] keySpaces = new string[] { "AgentCaching" };
            T_Config[] configs = null;
            T_Config[] searchKeys = new T_Config[]{ 
                new T_Config(){key1 = "DotNet4"}
            };

            try
            {
                configs = ServerProxy.Instance.GetConfig(keySpaces, searchKeys);
            }
            catch (Exception e)
            {
                retVal = false;
                logger.WarnFormat("GetNetInfoFromServer => GetConfig() call failed", e.Message);
            }
            if (configs == null || configs.Length < 1)
            {
                logger.Warn("GetNetInfoFromServer => GetConfig() call failed");
                retVal = false;
            }
            try
            {
                GetNetCachingData(configs[0]);
            }
            catch (Exception e)
            {
                logger.Warn(e.Message);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Copies the first value of each child in complexValues into the net4data field matched by
        /// key1. Children with no values and unknown keys are skipped. A size that Convert.ToInt64
        /// rejects is logged and leaves the old value in place. A null complexValues throws, and
        /// GetNetInfoFromServer catches it.
        /// </summary>
        private void GetNetCachingData(T_Config configData)
        {
            T_Config configNC = configData;
            foreach (T_Config config in configNC.complexValues)
            {
                if (config.values != null && config.values.Length >= 1)
                {
                    logger.DebugFormat("key:{0}, Value:{1}", config.key1, config.values[0]);
                    switch (config.key1)
                    {
                        //current .net file sizes in download file
                        case "Framework4x86FileSize":
                            try
                            {
                                net4data.Net4x86Size = Convert.ToInt64(config.values[0]);
                            }
                            catch (Exception e)
                            {
                                logger.Warn(e.Message);
                            }
                            break;
                        case "Framework4x64SCFileSize":
                            try
                            {
                                net4data.Net4x86_SCSize = Convert.ToInt64(config.values[0]);
                            }
                            catch (Exception e)
                            {
                                logger.Warn(e.Message);
                            }
                            break;
                        case "Framework4x64FileSize":
                            try
                            {
                                net4data.Net4x64Size = Convert.ToInt64(config.values[0]);
                            }
                            catch (Exception e)
                            {
                                logger.Warn(e.Message);
                            }
                            break;

                        //current Net4 stuff
                        case "Framework4DownloadUri":
                            net4data.DravovikUri = config.values[0];
                            break;
                        case "Default_Framework4_x64_Uri":
                            net4data.DEFAULT_Net4_X64_URI = config.values[0];
                            break;
                        case "Default_Framework4_x64_SC_Uri":
                            net4data.DEFAULT_NET4_X86_SC_URI = config.values[0];
                            break;
                        case "Default_Framework4_x86_Uri":
                            net4data.DEFAULT_NET4_X86_URI = config.values[0];
                            break;
                        case "Framework4x64Filename":
                            net4data.Net4x64FileName = config.values[0];
                            break;
                        case "Framework4x64Checksum":
                            net4data.Net4x64Checksum = config.values[0];
                            break;
     
                        case "Framework4x86Filename":
                            net4data.Net4x86Filename = config.values[0];
                            break;
                        case "Framework4x86Checksum":
                            net4data.Net4x86Checksum = config.values[0];
                            break;

                        case "Framework4x64SCFilename":
                            net4data.Net4x64SCFilename = config.values[0];
                            break;
                        case "Framework4x64SCChecksum":
                            net4data.Net4x64SCChecksum = config.values[0];
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Catches everything because an exception escaping a thread-pool timer callback is
        /// unhandled and ends the process.
        /// </summary>
        private void TimerCallBack(Object state)
        {
            logger.Trace("Net4cache:Timer fired - Downloading Net4.");
            try
            {
              Run();
            }
            catch(Exception e)
            {
                logger.Trace("Net4cache:Failed:"+e.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the timer thread. The first loop puts each installer into the share folder
        /// (localPath) and the repository. The second loop confirms all of them are in the share
        /// folder, grants read access, and stops the timer when none is missing.
        /// </summary>
        private void Run()
        {
            foreach (string name in net4data.GetNames())
            {
                string localPath = System.IO.Path.Combine(new string[] { net4LocalPath, name });
                string harborRepoPath = System.IO.Path.Combine(Utility.GetRepositoryFolder(), name);
                string cachePath = System.IO.Path.Combine(Utility.GetCacheFolder(), name);
                string tempPath = System.IO.Path.Combine(new string[] { System.IO.Path.GetTempPath(), name });

                // This pass calls FileExists only for its side effect: any copy that fails IsValid
                // is deleted, so the checks below see only valid files.
                string[] paths = new string[]{localPath,harborRepoPath,cachePath,tempPath};
                foreach (string path in paths)
                {
                    logger.InfoFormat("DotNet Installer Cache: checking:{0}", path);
                    FileExists(path);
                }

                NetShare share = new NetShare();

                //file linking logic
                if (!FileExists(localPath))
                {
                    // Sources are tried in the order repository, temp, cache; only when all three
                    // lack a valid copy is the installer downloaded into the cache.
                    if (!FileExists(harborRepoPath))
                    {
                        if (!FileExists(tempPath))
                        {
                            if (!FileExists(cachePath))
                            {
                                // AttemptDownload writes to the cache path; on success, Download
                                // links the share and repository paths to it.
                                AttemptDownload(name, cachePath);
                            }
                            else//copied to cache
                            {
                                try
                                {
                                    // Both the share path and the repository path are linked to
                                    // the cached file rather than given copies of it.
                                    new NetShare().CreateFileLink(logger, localPath, cachePath);
                                    new NetShare().CreateFileLink(logger, harborRepoPath, cachePath);
                                }
                                catch(Exception e)
                                {
                                    logger.ErrorFormat(e.Message);
                                }
                            }
                        }
                        else//copied to temp
                        {
                            try
                            {
                                new NetShare().CreateFileLink(logger, localPath, tempPath);
                                new NetShare().CreateFileLink(logger, harborRepoPath, tempPath);
                            }
                            catch(Exception e)
                            {
                                logger.ErrorFormat(e.Message);
                            }
                        }
                    }
                    else//copied to harbor repo
                    {
                        try
                        {
                            // The repository copy is moved into the share folder and the
                            // repository path is then linked back to it, so one file serves both
                            // locations.
                            System.IO.File.Move(harborRepoPath, localPath);
                            share.CreateFileLink(logger, harborRepoPath, localPath);
                        }
                        catch(Exception e)
                        {
                            logger.ErrorFormat(e.Message);
                        }
                    }
                }
                else if (!FileExists(harborRepoPath))//localpath exists, but not harbor repo
                {
                    // Only the repository entry is missing here, so it is created as a link to the
                    // share copy.
                    share.CreateFileLink(logger, harborRepoPath, localPath);
                }
            }

            // Stays true only if every installer name has a valid file in the share folder. The
            // loop stops at the first missing one, so names after it get no access rule on this
            // run.
            bool isDone = true;
            foreach (string name in net4data.GetNames())
            {
                string localPath = System.IO.Path.Combine(net4LocalPath, name);
                if (!FileExists(localPath))
                {
                    isDone = false;
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Doesn't exist:{0}", localPath);
                    }
                    break;
                }
                else
                {
                    try
                    {
                        // Adds an allow-Read rule for the Everyone (World) SID to the file's ACL,
                        // so any account can read the shared installer.
                        System.Security.AccessControl.FileSecurity fileAccess = System.IO.File.GetAccessControl(localPath);
                        System.Security.Principal.SecurityIdentifier everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
                        fileAccess.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(everyone, System.Security.AccessControl.FileSystemRights.Read, System.Security.AccessControl.AccessControlType.Allow));
                        logger.InfoFormat("Applying Security Settings to net 4.0 files..");
                        System.IO.File.SetAccessControl(localPath, fileAccess);
                    }
                    catch (Exception e)
                    {
                        logger.ErrorFormat("Applying Security Settings to net 4.0 files failed:" + e.Message);
                    }
                }
            }
            // Disposing the timer ends the half-hourly runs; timerStopped lets ReRun start a new
            // one later.
            if (timer != null)
            {
                if (isDone)
                {
                    logger.GlobalTrace("All Net4 files downloaded to cache.");
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("All Net4 downloaded:stopping timer");
                    }
                    timer.Dispose();
                    timerStopped = true;
                }
            }
        }

        /// <summary>
        /// True only for a file that exists and passes IsValid. A file that fails IsValid is
        /// deleted as a side effect and reported as absent, even when the delete fails.
        /// </summary>
        private bool FileExists(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }

            if (!IsValid(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception e)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Failed to delete invalid file ({0}) for reason:{1}", fileName, e.Message);
                    }
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries up to three sources, each through Download: the URL from net4data as it stands,
        /// the URL after GetNetInfoFromServer refreshes net4data, then DravovikUri plus "/" plus
        /// name fetched with DownloadFromServer. The last result is not returned; the next Run
        /// finds out through FileExists whether a valid file arrived.
        /// </summary>
        protected void AttemptDownload(string name, string cachePath)
        {
            bool isDownloadSuccess = Download(net4data.GetURL(name), cachePath, name, false);
            if (!isDownloadSuccess)
            {
                GetNetInfoFromServer();
                if (!Download(net4data.GetURL(name), cachePath, name, false))
                {
                    // This fallback builds its path from DravovikUri instead of net4data.GetURL
                    // and uses FileDownloader.DownloadFromServer.
                    Download(net4data.DravovikUri + "/" + name, cachePath, name, true);
                }
            }
        }

        /// <summary>
        /// Returns true only when the file at localPath passes IsValid after the first or second
        /// try, and then links the share and repository paths to it. TryDownload swallows errors,
        /// so the validity check is the only test of success. The three-minute wait between tries
        /// means one fully failing AttemptDownload holds the timer thread for nine minutes of sleep
        /// plus transfer time.
        /// </summary>
        protected bool Download(string url, string localPath, string name, bool dravovik)
        {
            TryDownload(url, localPath, dravovik);
            if (!IsValid(localPath))
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("Note *********** Bad installer {0} detected will redownload.", name);
                }

                DeleteFile(localPath);
                if (logger.IsWarnEnabled)
                {
                    logger.InfoFormat("Waiting 3 minutes before Downloading again.");
                }
                try
                {
                    // Blocks the timer callback thread for 180,000 ms; an exception here is
                    // ignored and the second try follows.
                    System.Threading.Thread.Sleep(60 * 3 * 1000); // wait for three minutes
                }
                catch (Exception)
                {
                }
                TryDownload(url, localPath, dravovik);
                if (!IsValid(localPath))
                {
                    logger.GlobalTraceFormat("Note ****DotNetInstaller at {0} is invalid. Multiple attempts couldn't fix the issue.", localPath);
                    // The invalid second copy stays at localPath; the next Run's FileExists
                    // deletes it.
                    return false;
                }
            }

            // Links are made only after the cached file passes IsValid, so the share and
            // repository paths point only at a file that has been checked.
            new NetShare().CreateFileLink(logger, Path.Combine(net4LocalPath, name), localPath);
            new NetShare().CreateFileLink(logger, Path.Combine(Utility.GetRepositoryFolder(), name), localPath);

            return true;
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so callers must check the file afterwards. dravovik
        /// selects FileDownloader.DownloadFromServer instead of FileDownloader.Download.
        /// </summary>
        protected void TryDownload(string url, string localPath, bool dravovik)
        {
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.InfoFormat("================Downloading: {0} To localPath: {1}", url, localPath);
                }
                if (dravovik)
                    FileDownloader.DownloadFromServer(url, localPath);
                else
                    FileDownloader.Download(url, localPath);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Download => Failed to download. downloadUri: {0} localPath: {1}", url, localPath);
                    logger.ErrorFormat("Download => {0}", e.Message);
                }
            }

        }
        /// <summary>
        /// Delete failures are only logged, so Download goes on to its retry even when the bad file
        /// remains; File.Delete does not throw for a file that is already missing.
        /// </summary>
        private void DeleteFile(string fileName)
        {
            try
            {
                File.Delete(fileName);
            }
            catch (Exception e)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("Failed to delete invalid file ({0}) for reason:{1}", fileName, e.Message);
                }
            }
        }

        /// <summary>
        /// The version check runs first; a file passes only with a non-empty file version and a
        /// size close enough to the expected one.
        /// </summary>
        internal bool IsValid(string exePath)
        {
            if (!IsFileVersionGood(exePath))
            {
                return false;
            }
            if (!IsFileSizeGood(exePath))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// An exact match passes, and so does any size above half the expected size. Example with
        /// 48,000,000 expected: 30,000,000 or 50,000,000 passes, while 24,000,000 or 20,000,000
        /// fails. Any exception, from reading the length or from net4data.GetSize, skips the check
        /// and counts as good, so IsFileVersionGood is what rejects a missing file.
        /// </summary>
        private bool IsFileSizeGood(string exePath)
        {
            try
            {
                FileInfo info = new FileInfo(exePath);
                long size = info.Length;
                string fileName = System.IO.Path.GetFileName(exePath);
                long expectedSize = net4data.GetSize(fileName);
                if (size != expectedSize)
                {
                    logger.WarnFormat("================DotNetExecutable({2}) size don't match:Expected:{0}, Found:{1}", expectedSize, size, exePath);

                    // The size does not matter all that much.  Only if the size is screwed up.  We allow
                    // a number of cases to still be considered correct.
                    if (size > expectedSize / 2)
                        return true;

                    return false;
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("================Skipping DotNet Executable({1}) file size check because of failure :{0}", e.Message, exePath);
            }

            return true;
        }

        /// <summary>
        /// Requires a version resource whose FileVersion is not empty after trimming. A file
        /// without one returns false, and so does a missing file, because FileInfo.Length throws
        /// and the catch sets retVal to false.
        /// </summary>
        private bool IsFileVersionGood(string exePath)
        {
            bool retVal = true;
            try
            {
                FileInfo info = new FileInfo(exePath);
                logger.InfoFormat("================DotNetExecutable({1})  Size: {0}", info.Length, exePath);

                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(info.FullName);
                logger.InfoFormat("================DotNetExecutable version: {0}, Description:{1}", fileInfo.FileVersion, fileInfo.FileDescription);
                if (String.IsNullOrEmpty(fileInfo.FileVersion))
                {
                    logger.WarnFormat("================DotNetExecutable({0}) version was null/empty", exePath);
                    return false;
                }
                string data = fileInfo.FileVersion.Trim();
                logger.InfoFormat("================DotNetExecutable version after trim: {0}", data);
                if (String.IsNullOrEmpty(data))
                {
                    logger.WarnFormat("================DotNetExecutable({0}) version was null/empty", exePath);
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("================DotNet Executable({1}) invalid.Exception:{0}", e.Message, exePath);
                retVal = false;
            }

            return retVal;
        }
        
    }
}
