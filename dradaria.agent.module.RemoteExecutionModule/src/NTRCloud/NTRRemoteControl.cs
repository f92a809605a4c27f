/*
 * Prepares and starts a remote control client for one session. Run first deletes stale rr files,
 * then decides whether the client executable must be downloaded: it is downloaded when missing or
 * unreadable, or on Windows 8 and later when its version is below 1.4.0.0. A download tries three
 * WebClient set-ups in turn before giving up. If permission is required, a prompt runs on its own
 * thread and Thread_Exited sets the flags that decide between launching the client and returning a
 * cancelled status. WorkingFolderChanges is a shared singleton that supplies the log folder and
 * its hex form for the launch arguments.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using dradaria.agent.module.RemoteExecutionModule;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using dradaria.agent.module.RemoteExecutionModule.RemoteExecutionHelpers;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    class NTRRemoteControl
    {      
        internal static string DEFAULT_NTR_URL = "https://www.ntradmin.com/main2/ntradmin.web.services/remotecontrol/downloadclientexe/";
        private string downloadURL;
        private string ntrURL = DEFAULT_NTR_URL;
        private string sessionCode;
        /// <summary>
        /// Both paths are static but are assigned in every constructor, so the latest instance sets
        /// them for all instances.
        /// </summary>
        private static string ntrExe;
        private static string ntrExeLaunchPath;
        private NTRProcessLaunch ntrApplication;
        private AgentLog logger;
        /// <summary>
        /// Defaults to 60 seconds; the constructor replaces it only when a whole number of minutes
        /// parses.
        /// </summary>
        private int nTimeOutInSec = 60;
        private string sMessageToDisplay = "Do you want to allow DirectConnect?";
        private bool userPermission = true;
        private bool allowRCTimeout = true;
        /// <summary>
        /// Set by Thread_Exited when the prompt reports a return value of 2; read by Run
        /// afterwards.
        /// </summary>
        private bool timeoutReached = false;
        /// <summary>
        /// Stays true unless the prompt's result turns it off in Thread_Exited.
        /// </summary>
        private bool bLaunchNtrCloudApplication = true;
        /// <summary>
        /// Never reset, so once Thread_Exited signals it, later waits on this instance return at
        /// once.
        /// </summary>
        private ManualResetEvent wait4ProcessExit = new ManualResetEvent(false);
        private string userName;

        private WorkingFolderChanges wf = WorkingFolderChanges.Instance;

        /// <summary>
        /// Every optional string falls back to its field default when null or empty; the two
        /// boolean options become false only on a case-insensitive "False", so any other text keeps
        /// them true.
        /// </summary>
        public NTRRemoteControl(string sessionCode, string url, string userPermissionText, string timeOutInMin, string askUserPermission,
                                string allowRCAfterWarningTimeout, string reID, string uName, AgentLog logger)
        {
            this.sessionCode = sessionCode;
            this.userName = uName;
            logger.Info("NTRRemoteControl: WF changes:" + wf.Message);
            // Creates the log folder again if it was removed after the singleton was built; the
            // returned path is not used.
            wf.GetNTRLogDirectory();
            if (!string.IsNullOrEmpty(url))
            {
                ntrURL = url;    
            }
            if (!string.IsNullOrEmpty(userPermissionText))
            {
                sMessageToDisplay = userPermissionText;
            }
            if (!string.IsNullOrEmpty(askUserPermission))
            {
                if (string.Compare(askUserPermission, "False", true) == 0)
                {
                    userPermission = false;
                }
            }
            if (!string.IsNullOrEmpty(allowRCAfterWarningTimeout))
            {
                if (string.Compare(allowRCAfterWarningTimeout, "False", true) == 0)
                {
                    allowRCTimeout = false;
                }
            }
            // Only FormatException is caught: "5" gives 300 seconds, "abc" keeps 60, and text
            // beyond the Int32 range throws OverflowException out of the constructor.
            if (!string.IsNullOrEmpty(timeOutInMin))
            {
                try
                {
                    nTimeOutInSec = Int32.Parse(timeOutInMin) * 60;
                }
                catch (FormatException) { }
            }
            this.logger = logger;
            logger.Info("Creating NTRProcessLaunch object");
            ntrApplication = new NTRProcessLaunch(sessionCode, reID, logger);
            // The session code goes into the query string, so the download URL is fixed for this
            // instance.
            downloadURL = ntrURL + "?code=" + sessionCode + "&lang=en/ntrcloud_https_en.exe";
            // The download target is the Cache subfolder, while ntrExeLaunchPath sits in the
            // parent NTR folder; both calls create their folder if it is missing.
            ntrExe = GetNTRCacheDirectory() + "\\" + NTRProcessLaunch.NTR_EXE_NAME;
            ntrExeLaunchPath = GetNTRDirectory() + "\\" + NTRProcessLaunch.NTR_EXE_NAME;
        }

        public bool Stop()
        {
            return ntrApplication.Stop();
        }

        /// <summary>
        /// Drive d: is scanned only when no rr file was deleted anywhere on c:.
        /// </summary>
        private void CleanUp()
        {
            bool result = CleanUpNTRFile("c:");
            if (!result)
            {
                CleanUpNTRFile("d:");
            }
        }
        /// <summary>
        /// This method deletes the rr file from the known ntr folders.
        /// </summary>
        /// <param name="drive">drive to get access to</param>
        private bool CleanUpNTRFile(string drive)
        {
            // The log folder and the current user's application data folder do not depend on
            // drive, so they are checked on both passes.
            string filepath1 = wf.NTR_LOG_DIR;
            string filepath2 = drive + @"\Documents and Settings\LocalService\Application Data\ntr";
            string filepath3 = drive + @"\Windows\System32\config\systemprofile\Appdata\LocalLow\ntr";
            string filepath31 = drive + @"\Windows\SysWOW64\config\systemprofile\Appdata\LocalLow\ntr";
            string filepath4 = drive + @"\Documents and Settings\Default User\Application Data\ntr";
            string filepath5 = drive + @"\Documents and Settings\LocalService.NT AUTHORITY\Application Data\ntr";
            string filepath6 = drive + @"\Documents and Settings\NetworkService\Application Data\ntr";
            string filepathCurrent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ntr";
            string[] dirs = new string[] { filepath1, filepath2, filepath3, filepath31, filepath4, filepath5, filepath6, filepathCurrent };
            bool isSuccess = false;

            // Each folder is handled in its own try, so an access error on one path does not stop
            // the rest; isSuccess becomes true if at least one file is deleted.
            foreach (string dir in dirs)
            {
                try
                {
                    if (Directory.Exists(dir))
                    {
                        string rrfile = dir + @"\rr";
                        if (File.Exists(rrfile))
                        {
                            File.Delete(rrfile);
                            logger.InfoFormat("Successfully deleted:{0}", rrfile);
                            isSuccess = true;
                        }
                        else
                        {
                            logger.InfoFormat("File not found: {0}", rrfile);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.InfoFormat("Unable to delete rr file in dir:{0} reason:{1}", dir, e.Message);
                }
            }
            if (isSuccess)
            {
                return true;
            }
            return false;
        }


        private string BuildArguments(Version v)
        {
            string args="c["+ sessionCode + "]ui[0]";
            try
            {
                logger.InfoFormat("BuildArguments: ntrExecutable version: {0}",v);
                if (v != null && v >= new Version(1, 4, 0, 0))
                {

                    logger.InfoFormat("BuildArguments: version >= 1.4.0.0");
                    if (wf.NTR_WF_HEX_CODE != null)
                    {
                          args = "wf[" + wf.NTR_WF_HEX_CODE + "]c[" + sessionCode + "]ui[0]";
                    }
                }
            }
            catch (Exception e)
            {
                logger.WarnFormat("BuildArguments: exception:{0}",e.StackTrace);
            }
            return args;
        }

        /// <summary>
        /// Accepts a version written with commas or with dots; fewer than four parts or a null
        /// FileVersion throws, and the caller's catch turns that into false.
        /// </summary>
        private Version GetVersionString(string ntrFile)
        {
            FileInfo fileInfo = new FileInfo(ntrFile);
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
            logger.InfoFormat("GetVersionString: ntrExecutable Version: {0}", fileVersionInfo.FileVersion);
            string versionStr = fileVersionInfo.FileVersion.Trim();
            string[] versionParts = new string[] { };
            if (versionStr.Contains(","))
            {
                versionParts = versionStr.Split(',');
            }
            else
            {
                versionParts = versionStr.Split('.');
            }
            Version v = new Version(Int32.Parse(versionParts[0]), Int32.Parse(versionParts[1]), Int32.Parse(versionParts[2]),
                    Int32.Parse(versionParts[3]));
            return v;
        }

        /// <summary>
        /// Returns true when the executable should be fetched again: on Windows 8 or later with no
        /// executable at the launch path, or one older than 1.4.0.0. A nowin8 file in the config
        /// folder turns this off, and any exception returns false.
        /// </summary>
        protected bool ApplyWindows8AndAboveSpecialBehaviour()
        {
            try
            {
                string cfgDir = Utility.GetConfigFolder();
                string noWin8FileName = Path.Combine(cfgDir, "nowin8");
                if (File.Exists(noWin8FileName))
                {
                    logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour: behaviour skipped - override file found.");
                    return false;
                }
                if (IsWindows8AndAbove())
                {
                    logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour:Windows8AndAbove device.");
                    if (File.Exists(ntrExeLaunchPath))
                    {
                        Version v = GetVersionString(ntrExeLaunchPath);
                        logger.InfoFormat("ntrExecutable version after parsing: {0}", v);    
                        if (v < new Version(1, 4, 0, 0))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return true;
                    }

                }
                else
                {
                    logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour:Not windows8.");
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("ApplyWindows8AndAboveSpecialBehaviour:error: {0}", e.Message);
                return false;
            }
        }

        public static bool IsWindows8AndAbove()
        {
            // Windows 8 reports itself as version 6.2, so this compares against 6.2.0.0.
            if (Environment.OSVersion.Version >= new Version(6, 2, 0, 0))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Order matters: cleanup, then the download decision, then validation of the downloaded
        /// file, then the prompt, then launch. A failed download or a corrupt file returns an
        /// ExitCode 1 status before any prompt is shown.
        /// </summary>
        public NTRProcessStatus Run()
        {
            CleanUp();
            Version v = null;
            // v receives the version of the file at the launch path when that file is valid; it is
            // reused for the arguments unless a download replaces it.
            bool isTimeToDownload = IsTimeToDownload(out v);
            bool needToRedownload = ApplyWindows8AndAboveSpecialBehaviour();
            if (needToRedownload)
            {
                logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour call returned true; redownload to get 1.4.x version.");
                isTimeToDownload = true;
            }
            else
            {
                logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour call returned false.");
            }
            if (isTimeToDownload)
            {
                if (!GetNTRApplication())
                {
                    return CreateFailedDownloadMessage();
                }
                else
                {
                    // After a download, the file checked and the version used for the arguments
                    // both come from the cache path.
                    if (!IsValid(ntrExe, out v))
                    {
                        return CreateCorruptExeMessage();
                    }
                }
            }
            if (userPermission)
            {
                Message4NTRConnect warningMsg = new Message4NTRConnect(sMessageToDisplay, nTimeOutInSec, this.userName, logger);
                warningMsg.OnExitOpenMessage4NTRConnection += Thread_Exited;
                // The prompt runs on a separate thread while this thread blocks with no timeout
                // until Thread_Exited signals the event; if the prompt never raises its exit
                // event, Run does not return.
                var t = new Thread(warningMsg.OpenMessage4NTRConnection);
                t.Start();
                wait4ProcessExit.WaitOne(-1);
                // The handler is detached once the wait ends, so the prompt object no longer
                // refers back to this instance.
                warningMsg.OnExitOpenMessage4NTRConnection -= Thread_Exited;
                int nGen = GC.GetGeneration(warningMsg);
                GC.Collect(nGen);
            }
            else
            { 
                logger.InfoFormat("User Warning Message has been bypassed.");                
            }            

            NTRProcessStatus processStatus;
            // When the prompt was bypassed the flag is still true, so the client launches
            // directly.
            if (this.bLaunchNtrCloudApplication)
            {
                string argsStr = this.BuildArguments(v);
                logger.InfoFormat("NTR Arguments: {0}", argsStr);
                processStatus = ntrApplication.Launch(argsStr);
                // TimeoutReached is 0 when the connection went ahead after the prompt timed out,
                // and 1 when the timeout led to a cancelled status.
                if (timeoutReached) { processStatus.TimeoutReached = 0; }
            }
            else
            {
                processStatus = ntrApplication.GetCancelledLaunchStatus(timeoutReached);
                if (timeoutReached) { processStatus.TimeoutReached = 1; }
            }
            return processStatus;
        }

        /// <summary>
        /// Return value 0 cancels the launch; 2 marks a timeout and cancels only when connection
        /// after timeout is disallowed; other values leave the launch allowed. The event is set
        /// last, so Run reads the final flags.
        /// </summary>
        protected void Thread_Exited(object sender, RetValEventArgs e)
        {
            this.logger.InfoFormat("User Warning Message thread exit code: {0}. Logged in user: {1}. Allow connection after time out: {2}", e.RetValue, e.LogginUser, this.allowRCTimeout);
            if (e.RetValue == 0)
            {
                this.bLaunchNtrCloudApplication = false;
            }
            if (e.RetValue == 2)
            {
                this.timeoutReached = true;
                if (!this.allowRCTimeout)
                {
                    this.bLaunchNtrCloudApplication = false;
                }
            }
            
            wait4ProcessExit.Set();
        }

        /// <summary>
        /// Both failure builders return ExitCode 1 with a localized message looked up by key, so
        /// callers get the same status shape.
        /// </summary>
        private static NTRProcessStatus CreateCorruptExeMessage()
        {
            NTRProcessStatus status = new NTRProcessStatus();
            status.ExitCode = 1;
            status.Output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_EXE_CORRUPT_004");
            return status;
        }

        private static NTRProcessStatus CreateFailedDownloadMessage()
        {
            NTRProcessStatus status = new NTRProcessStatus();
            status.ExitCode = 1;
            status.Output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_DOWNLOAD_002");
            return status;
        }

        /// <summary>
        /// Returns false only when the file cannot be read or has no version text. If the parts do
        /// not parse into a Version, the method still returns true and v stays null, so
        /// BuildArguments falls back to the plain argument form.
        /// </summary>
        private bool IsValid(string exePath, out Version v)
        {
            bool retVal = true;
            v = null;
            try
            {
                
                FileInfo fileInfo = new FileInfo(exePath);
                logger.InfoFormat("ntrExecutable Size: {0}", fileInfo.Length);
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                logger.InfoFormat("ntrExecutable version: {0}, Description:{1}", fileVersionInfo.FileVersion,fileVersionInfo.FileDescription);
                if (String.IsNullOrEmpty(fileVersionInfo.FileVersion))
                {
                    logger.InfoFormat("ntrExecutable version was null/empty");
                    return false;
                }
                string versionStr = fileVersionInfo.FileVersion.Trim();
                logger.InfoFormat("ntrExecutable version after trim: {0}", versionStr);
                if (String.IsNullOrEmpty(versionStr))
                {
                    logger.InfoFormat("ntrExecutable version was null/empty");
                    return false;
                }
                try
                {
                    string[] versionParts = new string[] { };
                    if (versionStr.Contains(",")) //1,4,0,0 or 1.4.0.0
                    {
                        versionParts = versionStr.Split(',');
                    }
                    else
                    {
                        versionParts = versionStr.Split('.');
                    }
                    v = new Version(Int32.Parse(versionParts[0].Trim()), Int32.Parse(versionParts[1].Trim()), Int32.Parse(versionParts[2].Trim()),
                    Int32.Parse(versionParts[3].Trim()));    
                    logger.DebugFormat("Microsoft version object created successfully");
                }
                catch(Exception e)
                {
                    logger.WarnFormat("Couldn't create microsoft version object. Exception:{0}", e.Message);
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("NTR Executable invalid.Exception:{0}", e.Message);
                retVal = false;
                
            }
            return retVal;
        }

        /// <summary>
        /// Creates the folder on first use, so callers can build file paths under it at once.
        /// </summary>
        public static string GetNTRDirectory()
        {
            string ntrPath = Utility.ApplianceBaseDirectory + "\\Temp\\NTR";
            if (!Directory.Exists(ntrPath))
            {
                Directory.CreateDirectory(ntrPath);
            }
            return ntrPath;
        }

        /// <summary>
        /// CreateDirectory also creates the parent NTR folder when it is missing.
        /// </summary>
        public static string GetNTRCacheDirectory()
        {
            string ntrPath = Utility.ApplianceBaseDirectory + "\\Temp\\NTR\\Cache";
            if (!Directory.Exists(ntrPath))
            {
                Directory.CreateDirectory(ntrPath);
            }
            return ntrPath;
        }

        /// <summary>
        /// Any doubt leads to a download: a missing file, a failed check or an exception all return
        /// true.
        /// </summary>
        private bool IsTimeToDownload(out Version version)
        {
            version = null;
            try
            {
                if (!File.Exists(ntrExeLaunchPath))
                {
                    logger.InfoFormat("Download NTR exe- NTR exe doesn't exist at:" + ntrExeLaunchPath);
                    return true;
                }
                if (!IsValid(ntrExeLaunchPath, out version))
                {
                    logger.InfoFormat("NTR exe was corrupt.");
                    return true;
                }
                logger.InfoFormat("No need to download NTR exe.");
                return false;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, will download", e.Message);
                return true;
            }
        }

        /// <summary>
        /// Tries three ways in turn: a plain WebClient, then the agent's proxy from ServerProxy,
        /// then an empty WebProxy with no address. It returns false only when all three fail.
        /// </summary>
        public bool GetNTRApplication()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    Download(webClient);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, will try with agent proxy", e.Message);
                return TryDownloadWithProxy(ServerProxy.GetWebProxy());
            }
        }

        private void Download(WebClient webClient)
        {
            // The user-agent header differs between 32-bit and 64-bit Windows; DownloadFile then
            // writes over any file already at ntrExe.
            if (!Utility.Is64BitWindows())
            {
                webClient.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 5.1; rv:9.0.1) Gecko/20100101 Firefox/9.0.1");
            }
            else
            {
                webClient.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 5.1;; WOW64; rv:9.0.1) Gecko/20100101 Firefox/9.0.1");
            }
            webClient.DownloadFile(downloadURL, ntrExe);
            logger.InfoFormat("Downloaded NTR exe from:" + downloadURL);
        }

        /// <summary>
        /// Last attempt in the chain; it logs the error and returns false instead of throwing.
        /// </summary>
        private bool TryDownloadWithDefaultProxy(IWebProxy proxy)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Proxy = proxy;
                    Download(webClient);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, exhausted all attempts.", e.Message);
                return false;
            }
        }

        private bool TryDownloadWithProxy(IWebProxy proxy)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Proxy = proxy;
                    Download(webClient);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, will try with system proxy", e.Message);
                // Falls through to the final attempt, which uses a new WebProxy with no address.
                return TryDownloadWithDefaultProxy(new WebProxy());
            }
        }
    }

    /// <summary>
    /// Singleton built once when the type is first used; its fields are read by NTRRemoteControl
    /// for cleanup and launch arguments.
    /// </summary>
    public class WorkingFolderChanges
    {
        public static readonly WorkingFolderChanges Instance = new WorkingFolderChanges();

        /// <summary>
        /// Stays null if the constructor failed, and BuildArguments then leaves out the wf part.
        /// </summary>
        internal string NTR_WF_HEX_CODE;
        internal string NTR_LOG_DIR;
        /// <summary>
        /// Collects folder creation notes, the hex code and any constructor error message, so a
        /// failure here shows up only in this text.
        /// </summary>
        internal StringBuilder Message = new StringBuilder();

        WorkingFolderChanges()
        {
            try
            {
                NTR_LOG_DIR = GetNTRLogDirectory();
                NTR_WF_HEX_CODE = ConvertStringToHex(NTR_LOG_DIR);
            }
            catch (Exception e)
            {
                Message.AppendLine(e.Message);
            }
        }

        internal string GetNTRLogDirectory()
        {
                string ntrLogPath = Utility.ApplianceBaseDirectory + "\\Temp\\NTR\\Log\\";
                if (!Directory.Exists(ntrLogPath))
                {
                    Directory.CreateDirectory(ntrLogPath);
                    Message.AppendLine ("created" + ntrLogPath);
                }
                return ntrLogPath;
        }

        /// <summary>
        /// Writes each character code as at least two lowercase hex digits: "C:" gives 43 for C and
        /// 3a for the colon, so "433a".
        /// </summary>
        internal string ConvertStringToHex(string asciiString)
        {
            string hex = string.Empty;
            foreach (char c in asciiString)
            {
                int tmp = c;
                hex += string.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
            }
            Message.AppendLine("WF:" + hex);
            return hex;
        }

        /// <summary>
        /// Reads two hex digits at a time into one character; "433a" becomes "C:", and a string of
        /// odd length throws on its last single digit.
        /// </summary>
        internal string ConvertHexToString(string HexValue)
        {
            string StrValue = string.Empty;
            while (HexValue.Length > 0)
            {
                StrValue += Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }
    }
}
