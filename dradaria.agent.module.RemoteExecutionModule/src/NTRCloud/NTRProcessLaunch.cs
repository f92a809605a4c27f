/*
 * Starts an external executable from the NTR directory with its output captured, and stores its
 * status through NTRPersistence: the process ID and start time at launch, then the exit code,
 * combined output and completion time at exit. Launch first calls CheckExecutable to put the
 * cached copy in place, then starts the process, adds the record and starts two reader threads.
 * The Exited handler waits on the two events those threads set before it writes the final record.
 * One status object is shared by Launch, the exit handler and GetCancelledLaunchStatus, while Stop
 * reads the process ID back from the stored record for the same remote execution ID.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;

using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    /// <summary>
    /// Launches NTR Exe and records its completion
    /// </summary>
    class NTRProcessLaunch
    {
        /// <summary>
        /// File name only; CheckExecutable joins it to the NTR directory to get the path that is
        /// started.
        /// </summary>
        string ntrExe;
        AgentLog logger;
        /// <summary>
        /// Created in Launch; the exit handler reads its Id and ExitCode.
        /// </summary>
        Process process;
        /// <summary>
        /// Stays empty until the matching reader thread has drained its stream completely.
        /// </summary>
        private string stdError = string.Empty;
        private string stdOut = string.Empty;
        /// <summary>
        /// Starts unsignalled and is set in the reader's finally block, so a failed read still
        /// releases the exit handler waiting on it.
        /// </summary>
        private readonly ManualResetEvent stdOutDone = new ManualResetEvent(false);
        private readonly ManualResetEvent stdErrDone = new ManualResetEvent(false);
        public static string NTR_EXE_NAME = "ntrcloud_https_en.exe";
        /// <summary>
        /// The single status object that Launch and GetCancelledLaunchStatus return and that is
        /// written to persistence; the constructor fills its RemoteExecutionID and SessionCode.
        /// </summary>
        private NTRProcessStatus info = new NTRProcessStatus();

        /// <summary>
        ///  Constructor
        /// </summary>
        /// <param name="sessionCode"></param>
        /// <param name="remoteExecutionID"></param>
        /// <param name="logger"></param>
        public NTRProcessLaunch(string sessionCode, string remoteExecutionID, AgentLog logger)
        {
            this.ntrExe = NTR_EXE_NAME;
            this.logger = logger;
            this.info.RemoteExecutionID = remoteExecutionID;
            this.info.SessionCode = sessionCode;
        }

        /// <summary>
        /// Asynchronous read of output's stdout
        /// </summary>
        /// <param name="p"></param>
        protected virtual void ReadStdOut(object p)
        {
            // Runs on its own thread with the Process as the argument and reads line by line until
            // ReadLine returns null at end of stream.
            try
            {
                string sOutput;
                StringBuilder sbOut = new StringBuilder();
                Process ntrProc = (Process)p;
                while ((sOutput = ntrProc.StandardOutput.ReadLine()) != null)
                {
                    logger.WarnFormat("Process StdOut: {0} ", sOutput);
                    sbOut.Append(sOutput);
                }
                // Assigned only after the whole stream is read, so an exception during reading
                // leaves the field empty.
                this.stdOut = sbOut.ToString();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("ReadStdOut StdOut: {0} ", ex.Message);
            }
            finally
            {
                stdOutDone.Set();
            }
        }
        /// <summary>
        /// Asynchronous read of output's stderror
        /// </summary>
        /// <param name="p"></param>
        protected virtual void ReadStdErr(object p)
        {
            // Standard error is drained on a separate thread because, with both streams
            // redirected, a child that fills one pipe buffer blocks until that pipe is read.
            try
            {
                string sOutput;
                StringBuilder sbOut = new StringBuilder();
                Process ntrProc = (Process)p;
                while ((sOutput = ntrProc.StandardError.ReadLine()) != null)
                {
                    logger.WarnFormat("Process StdErr: {0} ", sOutput);
                    sbOut.Append(sOutput);
                }
                this.stdError = sbOut.ToString();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("ReadStdErr Error: {0} ", ex.Message);
            }
            finally
            {
                stdErrDone.Set();
            }
        }

        /// <summary>
        /// Event handler for Process completion
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProcessExitedCallBack(object sender, EventArgs e)
        {
            // Raised after exit because Launch sets EnableRaisingEvents; this runs on a different
            // thread from Launch.
            try
            {
                logger.Info("Exit event received for NTR process with PID:"+this.process.Id);
                this.info.ExitCode = this.process.ExitCode;
                // Both strings are filled only after the matching reader thread reaches end of
                // stream, so the handler waits for both reader threads to finish first.
                // Lines are appended without separators.
                stdErrDone.WaitOne();
                stdOutDone.WaitOne();
                // Error text comes first, so error "E" and output "O" are stored as "EO".
                this.info.Output = this.stdError + this.stdOut;
                this.info.CompletionTime = DateTime.Now.ToString();
                NTRPersistence.Instance.UpdateRecord(this.info, logger);
                logger.Info("NTR Process EventHandler ExitCode=" + this.info.ExitCode); 
             }
            catch (Exception expt)
            {
                // Exceptions are logged here instead of leaving the event handler.
                this.logger.Error("NTR Process eventHandler got exception.", expt);
            }
        }

        /// <summary>
        /// Kills the process whose ID is stored for this remote execution ID and returns true once
        /// no process with that ID can be found. It uses the stored ID rather than this.process, so
        /// it can be called on an instance that did not launch the process.
        /// </summary>
        public Boolean Stop()
        { 
           try
            {
                NTRProcessStatus ntrPS = NTRPersistence.Instance.GetRecord(this.info.RemoteExecutionID, this.logger);
                int processid = ntrPS.ProcessID;
                logger.InfoFormat("ProcessId:{0} of REID:{1}", processid, this.info.RemoteExecutionID);
                // Zero means no process ID was recorded, since Launch stores the ID only after a
                // successful start.
                if (processid == 0)
                {
                    return false;
                }
                try
                {
                    System.Threading.Thread.Sleep(30000);
                }
                catch (Exception ex)
                {
                }
                // GetProcessById throws ArgumentException when no process with that ID is running;
                // the handler below turns that into true, so a process that has already exited
                // counts as stopped.
                Process proc = Process.GetProcessById(processid);
                // Up to six kill attempts, each followed by a 10-second wait, so together with the
                // initial 30 seconds the call can take about 90 seconds before giving up.
                int retry = 6;
                while ((proc != null) && (retry > 0))
                {
                    proc.Kill();
                    NTRPersistence.Instance.Update(this.info.RemoteExecutionID, "CompletionTime", DateTime.Now.ToString(), logger);
                              
                    try
                    {
                        System.Threading.Thread.Sleep(10 * 1000);
                    }
                    catch (Exception ex)
                    {
                    }
                    retry--;
                    // Once the process is gone this lookup throws, which leaves the loop through
                    // the ArgumentException handler.
                    proc = Process.GetProcessById(processid);
                    if (proc != null) { logger.InfoFormat("{0} process has not exited after retry {1}", processid, retry); }
                }
                // Reached only when the process was still found after every retry.
                Process proc2 = Process.GetProcessById(processid);
                if (proc2 != null)
                {
                    logger.InfoFormat("Unable to kill process");
                    return false;
                }
            }
            catch (ArgumentException argExc)
            {
                logger.InfoFormat("KillProcess result:success");
                return true;
            }
            catch (Exception exc)
            {
                // Any other failure, such as Kill being refused, returns false.
                logger.InfoFormat("KillProcess result:{0}", exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Launches the process.
        ///  Does not wait for process completion. Necessary for Info Tray cancel of controller.
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public NTRProcessStatus Launch(string arguments)
        {
            try
            {
                // A failure while preparing the executable throws and ends in the catch below with
                // ExitCode 1.
                string exePath = this.CheckExecutable();
                logger.InfoFormat("NTRProcessLaunch called with parameters:REID:{0},Arguments:{1},Exe:{2}",this.info.RemoteExecutionID,arguments,exePath);
                this.process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // Shell execution must be off for standard output and standard error to be
                // redirected.
                startInfo.UseShellExecute = false;
		        startInfo.CreateNoWindow = true;
		        startInfo.WorkingDirectory = NTRRemoteControl.GetNTRDirectory();
                startInfo.FileName = exePath;
                startInfo.Arguments = arguments;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
				startInfo.ErrorDialog = false;
                // The handler is attached before Start so that an immediate exit still raises
                // Exited and reaches it.
                this.process.EnableRaisingEvents = true;
                this.process.Exited += new EventHandler(this.ProcessExitedCallBack);
                this.process.StartInfo = startInfo;
                bool ret = process.Start();
                Thread errThread = null;
                Thread outThread = null;
                if (ret)
                {
                    logger.InfoFormat("Process started:"+this.process.Id);
                    info.StartTime = DateTime.Now.ToString();
                    info.ProcessID = this.process.Id;
                    // Zero is a placeholder until the exit handler stores the real code.
                    info.ExitCode = 0;
                    // The record is added before the readers start, so Stop can find the process
                    // ID while the process runs.
                    NTRPersistence.Instance.AddRecord(info, logger);
                    errThread = new Thread(ReadStdErr);
                    errThread.Name = "ReadStdErr";
                    errThread.Start(process);
                    outThread = new Thread(ReadStdOut);
                    outThread.Name = "ReadStdOut";
                    outThread.Start(process);
                }
                else
                {
                    logger.ErrorFormat("Couldn't start NTR application process.");
                    // Exit code 1 marks a failed start; GetCancelledLaunchStatus uses 2.
                    info.ExitCode = 1;
                    info.Output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_LAUNCH_001");
                }
            }
            catch (Exception exc)
            {
                logger.WarnFormat("Process start Error:" + exc.Message);
                info.ExitCode = 1;
                info.Output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_LAUNCH_001");
            }
            finally
            {
                logger.InfoFormat("Launch end");
            }
            // Returns without waiting for the process, and the exit handler later changes this
            // same object on another thread.
            return info;
        }

        /// <summary>
        /// when user does not provide permission for remote control session on his end
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public NTRProcessStatus GetCancelledLaunchStatus(bool timeout)
        {
            // Exit code 2 marks a launch that was denied or timed out, as opposed to 1 for a
            // failed start.
            info.ExitCode = 2;
            // get domain\username
            string domainUserName = string.Empty;
            uint sessionID;
            // If the session lookup fails, the name stays empty and the message keeps both
            // surrounding spaces.
            if (Message4NTRConnect.GetTargetSession(Message4NTRConnect.WTS_CURRENT_SERVER_HANDLE, out sessionID))
            {
                domainUserName = Message4NTRConnect.GetDomainUserName(Message4NTRConnect.WTS_CURRENT_SERVER_HANDLE, sessionID);
            }
            string output = "";
            string log = "";
            // The flag only selects which pair of messages and which log line are used; the exit
            // code stays 2 in both cases.
            if (!timeout)
            {
                output = NLocalMsg.Get_Exception_String("AG_USER_NTR") + " "
                + domainUserName + " " + NLocalMsg.Get_Exception_String("AG_ERR_NTR_LAUNCH_005"); // User\Domain has denied incoming remote control session request.
                log = string.Format("The user {0} has denied access to the remote system.", domainUserName);
            }
            else
            {
                output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_LAUNCH_007") + " "
            + domainUserName + " " + NLocalMsg.Get_Exception_String("AG_ERR_NTR_LAUNCH_007_1"); //"The timelimit for granting permission has been exhausted before User\Domain could grant remote control request.";
                log = string.Format("The time limit has expired before the user {0} has allowed access to the remote system.", domainUserName);
            }
            info.Output = output;
            logger.WarnFormat(log);
            return info;
        }

        /// <summary>
        /// Checks if the expected executable is present. If not, move it from the Cached directory.
        /// If a cached copy exists, it replaces the present executable.
        /// </summary>
        private string CheckExecutable()
        {
            string targetExePath = NTRRemoteControl.GetNTRDirectory() + "\\" + this.ntrExe;
            // With no target file present, the cached copy is moved in; if there is no cached copy
            // either, Move throws and Launch reports the failure.
            if (!System.IO.File.Exists(targetExePath))
            {
                System.IO.File.Move(NTRRemoteControl.GetNTRCacheDirectory() + "\\" + NTR_EXE_NAME, targetExePath);
            }
            else
            {
                string srcExePath = NTRRemoteControl.GetNTRCacheDirectory() + "\\" + NTR_EXE_NAME;
                // When a cached copy exists it always replaces the current file; the target is
                // deleted first because File.Move throws if the destination already exists.
                if (System.IO.File.Exists(srcExePath))
                {
                    logger.InfoFormat("We have a newer version available - cached Executable exists at:" + srcExePath);
                    try
                    {
                        logger.InfoFormat("Deleting old NTR copy from:{0}", targetExePath);
                        System.IO.File.Delete(targetExePath);
                        logger.InfoFormat("Copying new version from:{0}, to:{1}", srcExePath, targetExePath);
                        System.IO.File.Move(srcExePath, targetExePath);
                        // Stamps the replaced file with the current time as its creation time.
                        System.IO.File.SetCreationTime(targetExePath, DateTime.Now);
                        logger.InfoFormat("Succesfully set the new creation time:{0}",System.IO.File.GetCreationTime(targetExePath));
                    }
                    catch (Exception e)
                    {
                        // The cached copy stays in place, so the next call tries again; if only
                        // the delete succeeded, the next call takes the first branch.
                        logger.WarnFormat("Failed to move new version:{0}, will try again next session.",e.Message);
                    }
                }
            }
            // The same path is returned whether or not the replacement succeeded.
            return targetExePath;
        }
    }
}
