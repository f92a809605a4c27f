using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Permissions;
using dradaria.agent.framework.rpc;
using Microsoft.Win32.SafeHandles;
using dradaria.agent.framework.Configuration;
using System.Threading;

namespace dradaria.agent.framework.util
{
    [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
    public class Impersonator : IDisposable
    {
        private bool _Impersonated = false;
        private IntPtr _Token = IntPtr.Zero;
        private IntPtr _TokenDuplicate = IntPtr.Zero;
        private string stdError = String.Empty;
        private string stdOut = String.Empty;
        private string uid;
        private string domain;
        private string pwd;
        private int rc = -1; //return code of task executed
        private int TIMEOUT_ERROR_CODE = 258;
        private AgentLog logger;
        private Process process;
        private bool processExitEventHandlerCalled = false;
        private int processExitCodeEventHandler = -1;
        private int executionID;

        const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        WindowsImpersonationContext ImpersonationContext;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int LogonUser(string lpszUserName,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int DuplicateToken(IntPtr hToken,
            int impersonationLevel,
            ref IntPtr hNewToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(
            IntPtr hExistingToken,
            uint dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            Int32 ImpersonationLevel,
            Int32 dwTokenType,
            ref IntPtr phNewToken);

        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3
        }

        internal enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation = 2
        }

        internal struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }       
        

        public Impersonator(string domain, string userName, string password)
        {
            this.uid = userName;
            this.domain = domain;
            this.pwd = password;
        }

        /// <summary>
        /// With no credentials, uid stays null, so GetUserAppPath and the process record get a null
        /// user name.
        /// </summary>
        public Impersonator()
        {
        }

        /// <summary>
        /// Returns if user was impersonated correctly
        /// </summary>
        public bool Impersonated
        {
            get
            {
                return _Impersonated;
            }
        }

        /// <summary>
        /// thread to monitor process std out ( it's easier to scrape stderr than stdout for error code )
        /// </summary>
        /// <param name="p"></param>
        protected virtual void ReadStdOut(Object p)
        {
            try
            {
                String line;
                StringBuilder tmp = new StringBuilder();
                Process proc = (Process)p;

                // 64-bit OS: Capture Output from In Memory 
                // 32-bit OS: Capture Output from External File if Exceeded
                String filePath = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(executionID);
                // True on 64-bit, or on 32-bit when the output file does not exist yet. Only a
                // 32-bit run with an existing file for this executionID streams output to that
                // file.
                bool isCaptureOutputInMemory = (!ApplianceConfig.Instance.Is64Bit && !File.Exists(filePath)) || ApplianceConfig.Instance.Is64Bit;
                logger.InfoFormat("Impersonator - Capture StandardOutput In Memory?: {0} ", isCaptureOutputInMemory);
                if (isCaptureOutputInMemory)
                {
                    // Lines are appended with no separator, so multi-line output ends up as one
                    // run-on string in stdOut.
                    while ((line = proc.StandardOutput.ReadLine()) != null)
                    {
                        logger.DebugFormat("Process StdOut: {0} ", line);
                        tmp.Append(line);
                    }

                    // stdOut is assigned only after the stream reaches end of file. If Launch
                    // stops waiting before then, msg gets the previous value, empty for a new
                    // instance.
                    stdOut = tmp.ToString();
                }
                else
                {   
                    // StreamWriter overwrites the existing file for this executionID rather than
                    // appending to it.
                    using (StreamWriter writer = new StreamWriter(filePath))
                    {
                        while ((line = proc.StandardOutput.ReadLine()) != null)
                        {
                            logger.DebugFormat("Process StdOut:(file) {0} ", line);
                            writer.WriteLine(line);
                        }
                    }

                    // 32-bit OS - scan output file 
                    stdOut = new RemoteExecutionTaskUtil(logger).ReadTruncatedStdOut(filePath);
                }


            }
            catch (Exception ex)
            {
                logger.WarnFormat("ReadStdOut Error: {0} ", ex.Message);
            }
        }

        /// <summary>
        /// thread to monitor process std error
        /// </summary>
        /// <param name="p"></param>
        protected virtual void ReadStdErr(Object p)
        {
            try
            {
                String line;
                StringBuilder tmp = new StringBuilder();
                Process proc = (Process)p;

                // This loop ends only when the child closes stderr. Reading stdout and stderr on
                // separate threads keeps either pipe from filling up and blocking the child.
                while ((line = proc.StandardError.ReadLine()) != null)
                {
                    logger.WarnFormat("Process StdErr: {0} ", line);
                    tmp.Append(line);
                }

                // Any stderr text, however short, makes Launch return it in msg in place of
                // stdOut.
                stdError = tmp.ToString();

            }
            catch (Exception ex)
            {
                logger.WarnFormat("ReadStdErr Error: {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Performs LogonUser and returns if the user name and password are correct
        /// </summary>
        public bool IsValidUser()
        {
            try
            {
                IntPtr token = IntPtr.Zero;

                // LogonUser returns nonzero on success. The token it returns is never closed on
                // that path, so each successful check keeps one handle open.
                if (LogonUser(uid,
                              domain,
                              pwd,
                              LOGON32_LOGON_INTERACTIVE,
                              LOGON32_PROVIDER_DEFAULT,
                              ref token) != 0)
                {
                    return true;
                }
                else
                {
                    // Reached only on failure, when token is normally still IntPtr.Zero.
                    CloseHandle(token);
                }
            }
            catch (Exception ex)
            {
                // logger is set only by Launch or LaunchNotImpersonated; before either ran the
                // failed check is not logged.
                if (logger != null) { logger.WarnFormat("IsAuthenticated failed for user:{0} {1}", uid, ex.Message); }
            }

            return false;            
        }

        public string GetUserAppPath()
        {
            // Resolves against the identity of the calling thread, so the result depends on
            // whether impersonation is active.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (string.IsNullOrEmpty(path))
            {
                // Fallback is a per-user folder under the shared application data folder. If
                // CreateDirectory fails, the shared root is returned unchanged.
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                try
                {
                    Directory.CreateDirectory(path + "\\" + uid);
                    path = path + "\\" + uid;
                }
                catch (Exception)
                {
                }
            }
            return path;
        }

        private SecureString MakeSecureString(string passwordString)
        {
            SecureString secureString = new SecureString();
            // Throws if passwordString is null. The result is read-only, so it cannot be appended
            // to later.
            foreach (Char c in passwordString)
            {
                secureString.AppendChar(c);
            }
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Returns true only when the timeout path killed the process. rc ends as the exit code,
        /// 258 on timeout, or is left unchanged if the agent is stopping or process is null.
        /// </summary>
        private bool MonitorProcessStatus(int timeout, ref int rc)
        {
            int totalTimeSlept = 0;
            // Seconds to milliseconds, for example 60 becomes 60000. A large timeout can overflow
            // int here.
            int timeoutMilliseconds = timeout * 1000;
            bool isProcessTimeout = false;

            // The Exited event or an agent Stop status ends the loop without killing the process.
            while (!processExitEventHandlerCalled && StatusMachine.Instance.Status != AgentStatus.Stop)
            {
                logger.DebugFormat("Evaluating process status.");
                //Poll every 5 seconds to see if the process has exited.
                totalTimeSlept += 5000;

                if (process == null)
                {
                    //we haven't been able to launch the process for some reason, get out of this loop
                    logger.InfoFormat("Process was null when queried.");
                    break;
                }

                process.Refresh();
                if (process.HasExited)
                {
                    rc = process.ExitCode;
                    logger.DebugFormat("process HasExited with code:" + rc);
                    break;
                }

                // A timeout of 0 or less kills on the first pass, with no sleep before it.
                if (totalTimeSlept > timeoutMilliseconds)
                {
                    logger.DebugFormat("Process has timed out. Will attempt kill.");
                    isProcessTimeout = true;
                    try
                    {
                        this.KillProcess(process);
                    }
                    catch (Exception ex)
                    {
                        logger.WarnFormat("Process kill failed:" + ex.Message);
                    }
                    rc = TIMEOUT_ERROR_CODE; //timed out
                    break;
                }

                logger.DebugFormat("Before Sleep(RCID:" + executionID + ")");
                Thread.Sleep(5000); //5sec poll cycle.
                logger.DebugFormat("After Sleep.");
            }

            logger.InfoFormat("After Montoring loop done.");
            // The exit code from the event overrides rc even after a kill. Launch restores 258
            // afterwards if the kill path ran.
            if (this.processExitEventHandlerCalled)
            {
                logger.DebugFormat("Process has exited(eventHandlerFired)rc:" + this.processExitCodeEventHandler);
                rc = this.processExitCodeEventHandler;                
            }
            return isProcessTimeout;
        }

        private void KillProcess(Process process)
        {
            try
            {
                int pid = process.Id;
                ProcessStartInfo info = new ProcessStartInfo();
                info.UseShellExecute = false;
                info.CreateNoWindow = true;

                // /T also ends the child processes of the target; /F forces termination.
                info.Arguments = "/F /PID " + Convert.ToString(pid) + " /T";
                info.FileName = "taskkill.exe";
                Process.Start(info);
                int retryCount = 6; // Give the OS 10s*6= ~60 sec to kill the processes. These processes are children of taskkill.exe
                // GetProcessById throws ArgumentException once the pid is gone, rather than
                // returning null. That exception is the success path caught below. Waits at most 6
                // × 10 s.
                while (Process.GetProcessById(pid) != null && retryCount > 0)
                {
                    try
                    {
                        Thread.Sleep(10 * 1000);
                    }
                    catch (Exception)
                    {
                    }
                    retryCount--;
                    logger.InfoFormat("{0} process has not exited after retry {1}", pid, retryCount);
                }
                // If this call does not throw, the process still exists after all retries.
                Process processChk = Process.GetProcessById(pid);
                if (processChk != null)
                {
                    logger.InfoFormat("Unable to kill process");
                }
            }
            catch (ArgumentException)
            {
                logger.InfoFormat("KillProcess result:success");
            }
            catch (Exception e)
            {
                logger.InfoFormat("KillProcess result:{0}", e.Message);
            }
        }

        /// <summary>
        /// This method takes in a command line that will be launched by the task helper
        /// as the target user.
        /// <param name="deviceUri"></param>
        /// <param name="cmd">The command, for example a full path to an executable or shell script</param>
        /// <param name="cmdline">The command line arguments that will be passed to the command</param>
        /// <param name="workingDir">The working directory of the command</param>
        /// <param name="timeout">How long we will wait in seconds before we determine the process has timed out</param>
        /// <param name="logger">A logger instance</param>
        /// <returns>The return (error code) of the program/command launched</returns>
        public int Launch(int reID, string deviceUri, string cmd, string cmdline, string workingDir, int timeout, ref string msg, AgentLog logger)
        {
            executionID = reID;
            this.logger = logger;
            // Requires a prior successful ImpersonateValidUser. Otherwise throws before any
            // process is created.
            if (this._Impersonated)
            {
                try
                {
                    //Something called "process" is being launched by the Task Helper
                    //this process may have lifetime issues and may be orphaned.
                    process = new Process();

                    ProcessStartInfo info = new ProcessStartInfo();
                    // UseShellExecute false is needed to redirect the output streams. The
                    // impersonated user's account goes on the start info, so the child runs as
                    // that user rather than with the agent process's token.
                    info.UseShellExecute = false;
                    info.UserName = this.uid;
                    info.Domain = this.domain;
                    info.Password = MakeSecureString(this.pwd);
                    info.CreateNoWindow = true;
                    info.WorkingDirectory = workingDir;

                    info.FileName = cmd;
                    info.Arguments = cmdline;
                    info.RedirectStandardOutput = true;
                    info.RedirectStandardError = true;
                    info.ErrorDialog = false;
                    // Must be set before Start, or process_Exited is never raised.
                    process.EnableRaisingEvents = true;
                    process.Exited += new EventHandler(process_Exited);
                    process.StartInfo = info;

                    bool isStarted = process.Start();
                    Thread readStdThread = null;
                    Thread readOutThread = null;

                    if (isStarted)
                    {
                        logger.WarnFormat("Process started:" + process.Id);
                        readStdThread = new Thread(new ParameterizedThreadStart(this.ReadStdErr));
                        readStdThread.Name = "ReadStdErr";
                        readStdThread.Start(process);

                        readOutThread = new Thread(new ParameterizedThreadStart(this.ReadStdOut));
                        readOutThread.Name = "ReadStdOut";
                        readOutThread.Start(process);
                        ManagementTaskMaintenanceConfig.ProcessStatusInfo processStatusInfo = new ManagementTaskMaintenanceConfig.ProcessStatusInfo();
                        processStatusInfo.ProcessID = process.Id;
                        processStatusInfo.RemoteExecutionID = reID;
                        // Saved with the pid so the record identifies this process instance even
                        // if the pid is later reused. It is removed only in process_Exited.
                        processStatusInfo.StartTime = process.StartTime.Ticks;
                        processStatusInfo.Timeout = timeout;
                        processStatusInfo.UserName = this.uid;
                        processStatusInfo.DeviceURI = deviceUri;

                        logger.WarnFormat("Adding task Maintenance record for {0}", reID);
                        ManagementTaskMaintenanceConfig.Instance.AddRecord(processStatusInfo, logger);
                    }
                    else
                    {
                        logger.InfoFormat("Couldn't start process.");
                        // rc still holds -1 if this instance never ran a process. Otherwise it
                        // holds the previous run's value.
                        return this.rc;
                    }

                    this.MonitorProcessStatus(timeout, ref rc);
                    // Captured before the join so the timeout result can be restored if the Exited
                    // event changes rc during the wait.
                    int tentative = rc;

                    //We will wait until the threads for stdout, stderr
                    //are complete, because they sometimes complete
                    //a bit later on. The order is important..we need
                    //to wait for output to complete, to avoid the logger
                    //object getting disposed before we need it.
                    try
                    {
                        if (readOutThread != null)
                        {
                            // Each join is capped at 30 s, so up to a minute more after monitoring
                            // ends.
                            readOutThread.Join(30*1000);
                        }
                        if (readStdThread != null)
                        {
                            readStdThread.Join(30*1000);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.DebugFormat("Waiting for stderr/out threads to finish failed:{0}", e.Message);
                    }
                    //When a timeout did indeed occur, while processing the message "Exit event received.." would cause
                    //the correct exit code to be overwritten.
                    if (tentative == TIMEOUT_ERROR_CODE && rc != TIMEOUT_ERROR_CODE)
                    {
                        rc = TIMEOUT_ERROR_CODE;
                    }
                    logger.DebugFormat("Before returning");
                }
                catch (Exception ex)
                {
                    logger.WarnFormat("Process start Error:" + ex.Message);
                }
                finally
                {
                    try
                    {
                        logger.InfoFormat("Impersonator: Launch end");
                        // Close releases the handle but does not end the process. After a timeout
                        // whose kill failed, the child keeps running.
                        if (process != null)
                            process.Close();

                        // stderr takes priority: any stderr text replaces stdout in msg.
                        if (stdError.Length > 0)
                            msg = stdError;
                        else
                            msg = stdOut;                        
                    }
                    catch (Exception) { } /*ignore exceptions while closing the process handle*/
                }
            }
            else
                throw new Exception("Unable to impersonate-" + uid);

            // Also returns the last rc when an exception was caught above.
            return rc;
        }


        /// <summary>
        /// Launches Not Impersonated
        /// </summary>
        /// <param name="reID"></param>
        /// <param name="deviceUri"></param>
        /// <param name="cmd"></param>
        /// <param name="cmdline"></param>
        /// <param name="workingDir"></param>
        /// <param name="timeout"></param>
        /// <param name="msg"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public int LaunchNotImpersonated(int reID, string deviceUri, string cmd, string cmdline, string workingDir, int timeout, ref string msg, AgentLog logger)
        {
            // Same flow as Launch but with no impersonation check. The child runs as the agent's
            // own identity.
            executionID = reID;
            this.logger = logger;

            try
            {
                //Something called "process" is being launched by the Task Helper
                //this process may have lifetime issues and may be orphaned.
                process = new Process();

                ProcessStartInfo info = new ProcessStartInfo();
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.WorkingDirectory = workingDir;

                info.FileName = cmd;
                info.Arguments = cmdline;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.ErrorDialog = false;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);
                process.StartInfo = info;

                bool isStarted = process.Start();
                Thread readStdThread = null;
                Thread readOutThread = null;

                if (isStarted)
                {
                    logger.WarnFormat("Process started:" + process.Id);
                    readStdThread = new Thread(new ParameterizedThreadStart(this.ReadStdErr));
                    readStdThread.Name = "ReadStdErr";
                    readStdThread.Start(process);

                    readOutThread = new Thread(new ParameterizedThreadStart(this.ReadStdOut));
                    readOutThread.Name = "ReadStdOut";
                    readOutThread.Start(process);
                    ManagementTaskMaintenanceConfig.ProcessStatusInfo processStatusInfo = new ManagementTaskMaintenanceConfig.ProcessStatusInfo();
                    processStatusInfo.ProcessID = process.Id;
                    processStatusInfo.RemoteExecutionID = reID;
                    processStatusInfo.StartTime = process.StartTime.Ticks;
                    processStatusInfo.Timeout = timeout;
                    // uid is null here unless credentials were supplied before this call.
                    processStatusInfo.UserName = this.uid;
                    processStatusInfo.DeviceURI = deviceUri;

                    ManagementTaskMaintenanceConfig.Instance.AddRecord(processStatusInfo, logger);
                }
                else
                {
                    logger.InfoFormat("Couldn't start process.");
                    return this.rc;
                }

                this.MonitorProcessStatus(timeout, ref rc);
                int tentative = rc;

                //We will wait until the threads for stdout, stderr
                //are complete, because they sometimes complete
                //a bit later on. The order is important..we need
                //to wait for output to complete, to avoid the logger
                //object getting disposed before we need it.
                try
                {
                    if (readOutThread != null)
                    {
                        readOutThread.Join(30 * 1000);
                    }
                    if (readStdThread != null)
                    {
                        readStdThread.Join(30 * 1000);
                    }
                }
                catch (Exception e)
                {
                    logger.DebugFormat("Waiting for stderr/out threads to finish failed:{0}", e.Message);
                }
                //When a timeout did indeed occur, while processing the message "Exit event received.." would cause
                //the correct exit code to be overwritten.
                if (tentative == TIMEOUT_ERROR_CODE && rc != TIMEOUT_ERROR_CODE)
                {
                    rc = TIMEOUT_ERROR_CODE;
                }
                logger.DebugFormat("Before returning");
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Process start Error:" + ex.Message);
            }
            finally
            {
                try
                {
                    logger.InfoFormat("Impersonator: Launch end");
                    if (process != null)
                        process.Close();

                    if (stdError.Length > 0)
                        msg = stdError;
                    else
                        msg = stdOut;
                }
                catch (Exception) { } /*ignore exceptions while closing the process handle*/
            }

            return rc;
        }

        /// <summary>
        /// Called when the spawned process has exited. This will cause some global state
        /// variables to be properly set. It will also allow the control logic, that waits
        /// on this to exit before it serializes its return code back to (parent Agent).
        /// 
        /// As a result, the order and timing of this callback versus threads that may be
        /// monitoring the STDOUT and STDERR logging of tasks, may be important.
        /// Right now this event gets fired before all the output of task helper has been
        /// processed (in the loggign call).
        /// 
        /// That is the reason for the procces status-monitoring code to provide an extra
        /// grace window as it handles the return code value from the global state
        /// variables it is watching.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void process_Exited(object sender, EventArgs e)
        {
            // Runs on a thread-pool thread, concurrently with MonitorProcessStatus. The flag is
            // set after the exit code, so a reader that sees true also gets the code.
            try
            {
                logger.Info("Exit event received for PID:" + this.process.Id);
                this.processExitCodeEventHandler = this.process.ExitCode;
                this.processExitEventHandlerCalled = true;

                // The record is removed only here. If the event never fires, for example when the
                // agent stops first, the record stays.
                ManagementTaskMaintenanceConfig.Instance.DeleteRecord(this.executionID, logger);
                logger.Info("Process EventHandler ExitCode=" + this.processExitCodeEventHandler);
            }
            catch (Exception ex)
            {
                logger.Error("Process eventHandler got exception.", ex);
            }
        }

        /// <summary>
        /// Impersonate User
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="domain"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool ImpersonateValidUser(string userName, string domain, string password )
        {
            this.uid = userName;
            this.domain = domain;
            this.pwd = password;

            WindowsIdentity tempWindowsIdentity;

            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.bInheritHandle = false;
            // Marshal.SizeOf of the struct, which the Win32 API needs in nLength.
            sa.nLength = (uint)Marshal.SizeOf(sa);
            // A null descriptor gives the duplicate token the default security.
            sa.lpSecurityDescriptor = (IntPtr)0;

            try
            {
                // Releases the previous token pair and context before the new logon overwrites the
                // handle fields.
                if (_Impersonated)
                    UndoImpersonation();

                if (LogonUser(userName,
                            domain,
                            password,
                            LOGON32_LOGON_INTERACTIVE,
                            LOGON32_PROVIDER_DEFAULT,
                            ref _Token) != 0)
                {                    
                    // A primary token at impersonation level; WindowsIdentity.Impersonate makes
                    // the current thread act as this user.
                    if (DuplicateTokenEx(
                        _Token,
                        0x10000000, //MAXIMUM_ALLOWED
                        ref sa,                        
                        (int)SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, 
                        (int)TOKEN_TYPE.TokenPrimary,
                        ref _TokenDuplicate))
                    {
                        tempWindowsIdentity = new WindowsIdentity(_TokenDuplicate);
                        // Impersonation applies only to the calling thread, and the reader threads
                        // started later do not inherit it.
                        ImpersonationContext = tempWindowsIdentity.Impersonate();
                        if (ImpersonationContext != null)
                        {
                            _Impersonated = true;
                        }
                        else
                        {                            
                            _Impersonated = false;
                        }
                    }
                    else
                    {
                        _Impersonated = false;
                    }

                }
                else
                {
                    _Impersonated = false;
                }

                return _Impersonated;
            }
            catch (Exception ex)
            {
                // logger may be null when no Launch call has run on this instance yet.
                if (logger != null)
                {
                    logger.ErrorFormat("Exception : {0}", ex.Message);
                }
                return false;
            }
        }

        public void UndoImpersonation()
        {
            // Called with IntPtr.Zero when no logon happened. CloseHandle then fails, and the
            // error is logged if a logger exists.
            if (!CloseHandle(_TokenDuplicate) && logger != null)
            {
                logger.ErrorFormat("CloseHandle Failed: {0}", Marshal.GetLastWin32Error());
            }

            if (!CloseHandle(_Token) && logger != null)
            {
                logger.ErrorFormat("CloseHandle Failed: {0}", Marshal.GetLastWin32Error());
            }

            _TokenDuplicate = IntPtr.Zero;
            _Token = IntPtr.Zero;

            // Reverts the thread to its prior identity and resets _Impersonated, so
            // Impersonated reads false afterwards.
            if (ImpersonationContext != null)
            {
                ImpersonationContext.Undo();
            }

            ImpersonationContext = null;
            _Impersonated = false;
        }


        /// <summary>
        /// Stops impersonation
        /// </summary>       
        ~Impersonator()
        {
            // handle un-impersonation
            UndoImpersonation();
        }
        /// <summary>
        /// Stops impersonation
        /// </summary>
        public void Dispose()
        {
            UndoImpersonation();
            GC.SuppressFinalize(this);
        }
    }
}
