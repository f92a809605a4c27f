/*
 * Watches a running process by id on a background thread until it exits, is stopped, or runs past
 * its timeout, then hands its exit code and captured output to a callback as a
 * ProcessMonitorResult. The first constructor attaches to the process and subscribes to its Exited
 * event, and StartMonitoring starts the thread only when a process was attached. On that thread,
 * Work calls SendResult, which polls through MonitorProcessStatus and then reads results from
 * files in the script directory. The Exited handler records the exit code, sets a flag and
 * interrupts the thread to cut its sleep short. Shutdown and the agent's Stop status also end
 * polling.
 */
using System;
using System.Threading;
using System.Diagnostics;
using dradaria.agent.framework.rpc;
using System.Xml;
using System.IO;


namespace dradaria.agent.framework.util
{
    public class ProcessMonitor
    {
        /// <summary>
        /// Stored in rc when the process is killed for running past its timeout.
        /// </summary>
        private int TIMEOUT_ERROR_CODE = 258;
        private Thread thread;
        private Process process;
        /// <summary>
        /// Stays -1 until an exit code comes from polling, the Exited event or the XML output file.
        /// </summary>
        private int rc = -1;
        /// <summary>
        /// Written by process_Exited on the event's thread and read in the polling loop condition.
        /// Once it is set, its code replaces the polled one.
        /// </summary>
        private bool processExitEventHandlerCalled = false;
        private int processExitCodeEventHandler = -1;
        private int pid;
        private int timeout;
        /// <summary>
        /// Volatile because Shutdown and the abort handler in Work set it while the polling loop
        /// reads it.
        /// </summary>
        private volatile bool stopping = false;
        private volatile bool stopped = false;
        private AgentLog logger;
        public delegate void CallbackDelegate(ProcessMonitorResult result);
        private CallbackDelegate callback;
        /// <summary>
        /// Lets Work tell an interrupt that arrives after the callback, which ends the thread, from
        /// one that arrives before it, which retries.
        /// </summary>
        private volatile bool callbackInvoked = false;
        /// <summary>
        /// Selects the output and stdout file names that are read after the process ends.
        /// </summary>
        private int executionID;

        private string stdOutput = string.Empty;
        private string stdError = string.Empty;

        public ProcessMonitor(int reid, int pid, int timeout, AgentLog logger)
        {
            this.timeout = timeout;
            this.executionID = reid;
            this.logger = logger;
            this.pid = pid;
            // Process.GetProcessById throws when no process has this id. The Exited event is
            // raised only because EnableRaisingEvents is set to true.
            this.process = Process.GetProcessById(pid);
            this.process.EnableRaisingEvents = true;
            this.process.Exited += new EventHandler(process_Exited);
        }

        /// <summary>
        /// Leaves process null, so StartMonitoring does nothing. GetResults still reads the files
        /// for this execution id, but reports pid 0.
        /// </summary>
        public ProcessMonitor(int reid, AgentLog logger)
        {
            this.executionID = reid;
            this.logger = logger;
        }

        public void StartMonitoring(CallbackDelegate c)
        {
            // Without an attached process no thread starts and the callback is never invoked.
            if (process == null)
            {
                return;
            }
            callback = c;
            thread = new Thread(new ThreadStart(Work));
            thread.Name = "ProcessMonitor Thread-" + process.Id.ToString();
            thread.Start();
        }

        /// <summary>
        /// Retries SendResult while it is interrupted before the callback runs. The interrupt from process_Exited lands in
        /// Thread.Sleep as ThreadInterruptedException, which its catch takes. The next pass
        /// then sees the exit flag and stops polling.
        /// </summary>
        public void Work()
        {
            while (true)
            {
                try
                {
                    SendResult();
                    break;
                }
                catch (ThreadAbortException)
                {                   
                    // ResetAbort cancels the automatic rethrow, so the thread goes on to set
                    // stopped instead of dying inside the catch.
                    Shutdown();
                    Thread.ResetAbort();            
                    break;
                }
                catch (ThreadInterruptedException)
                {
                    if (callbackInvoked)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // This catch also takes exceptions thrown by the callback, and it ends the
                    // thread.
                    logger.Warn("SendResult failed:" + ex.Message);
                    break;
                }
            }
            stopped = true;
        }

        /// <summary>
        /// Reads and sends results back to notifyer
        /// </summary>
        private void SendResult()
        {
            ProcessMonitorResult result = new ProcessMonitorResult(process.Id, this.rc, this.stdOutput, this.stdError);
            // A true result means a timeout. The result then carries code 204 and a localized
            // message as stderr, and the output files are not read.
            if (MonitorProcessStatus())
            {
                result = new ProcessMonitorResult(process.Id, 204, this.stdOutput, NLocalMsg.Get_Exception_String("AG_ERR_REMO_031"));
            }
            else
            {
                this.ReadResults();
                result = new ProcessMonitorResult(process.Id, this.rc, this.stdOutput, this.stdError);
            }
            // The callback runs on the monitor thread. It is not null-checked, and Work logs
            // any exception it throws without calling it again.
            callbackInvoked = true;
            callback(result);//notify the notifier
        }

        private void ReadResults()
        {
            if (Utility.Is64BitWindows())
            {
                // Remote Execution Task Parser 64-bit will always write to a file
                string outputFile = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionOutputFileName(this.executionID);

                if (File.Exists(outputFile))
                {
                    try
                    {
                        // Replaces rc with the parsed code. If reading throws, rc keeps whatever
                        // polling or the event set.
                        this.rc = this.ReadOutputFile(outputFile);
                    }
                    catch (Exception ex)
                    {
                        this.logger.Warn("ReadOutputFile failed:" + ex.Message);
                    }
                }
                else // output file was not present therefore process was terminated without getting to the point of writing the file. Read stdoutputfile to check as much as we got when still running
                {
                    this.ReadStdOutputFile();
                }
            }
            else // for 32-bit parser and os, parser will only write to a file if parser was terminated
            {
                // read stdoutputfile
                this.ReadStdOutputFile();
            }
        }

        private void ReadStdOutputFile()
        {
            try
            {
                string stdOutputFile = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(this.executionID);

                // When the file is missing, stdOutput keeps its previous value.
                if (File.Exists(stdOutputFile))
                {
                    // limits the stdoutput to RemoteExecution.Response.OutputLength
                    this.stdOutput = new RemoteExecutionTaskUtil(this.logger).ReadTruncatedStdOut(stdOutputFile);
                }
            }
            catch (Exception ex)
            {
                this.logger.Warn("ReadStdOutputFile failed:" + ex.Message);
            }
        }

        private int ReadOutputFile(string fileName)
        {
            XmlDocument document = new XmlDocument();
            // A null resolver keeps Load from fetching external entities or DTDs that the file
            // refers to.
            document.XmlResolver = null;
            document.Load(fileName);
            XmlElement root = document.DocumentElement;
            // The absolute path matches only a root element named TaskOutput, so the list holds at
            // most one node. With any other root, -1 is returned.
            XmlNodeList nodeList = root.SelectNodes("/TaskOutput");

            int exitCode = -1;
            foreach (XmlNode node in nodeList)
            {
                // A missing child element makes the indexer return null and throws here.
                // ReadResults catches that and logs it.
                this.stdError = node["STDERROR"].InnerText;
                this.stdOutput = node["STDOUTPUT"].InnerText;
                string strExitCode = node["EXITCODE"].InnerText;
                this.logger.InfoFormat("ProcessHandler64 ExitCode:{0}", strExitCode);
                // TryParse sets exitCode to 0 on failure, so an EXITCODE of "abc" yields 0 rather
                // than -1.
                int.TryParse(strExitCode, out exitCode);
            }

            return exitCode;
        }

        public void Shutdown()
        {
            // The loop checks this flag only at the top of each pass, so a monitor that is
            // sleeping notices it up to 50 s later.
            stopping = true;
        }

        public ProcessMonitorResult GetResults()
        {
            // Reads the files on the caller's thread, independently of any running monitor thread.
            ReadResults();
            return new ProcessMonitorResult(pid, rc, this.stdOutput, this.stdError);
        }

        //returns true if timed-out
        private Boolean MonitorProcessStatus()
        {
            int counter = 0;
            int sleepInterval = 50000;
            int timeoutMilliSec = this.timeout * 1000;
            Boolean result = false;
            // All three exit conditions are checked once per pass. The Exited interrupt is what
            // ends a sleep early.
            while (!processExitEventHandlerCalled && ((!stopping) && (StatusMachine.Instance.Status != AgentStatus.Stop)))
            {
                logger.DebugFormat("Evaluating process status.");
                // The counter holds the time slept so far. For a timeout of 120 s the checks come
                // after 0, 50, 100 and 150 s, and the kill after 150 s of sleep. A timeout below
                // 0 kills on the first pass.
                if (process == null)
                {
                    this.logger.InfoFormat("Process was null when queried.");
                    break;
                }
                // Refresh discards cached process information so that HasExited and ExitCode are
                // current.
                process.Refresh();
                if (process.HasExited)
                {
                    //retrieve the results
                    rc = process.ExitCode;
                    logger.DebugFormat("process HasExited with code:"+rc);
                    break;
                }
                if (counter > timeoutMilliSec)
                {
                    logger.DebugFormat("Process has timed out. Will attempt kill.");
                    result = true;
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        // A failed kill is only logged. The method still returns true and rc still
                        // becomes the timeout code.
                        logger.WarnFormat("Process kill failed:" + e.Message);
                    }
                    rc = TIMEOUT_ERROR_CODE;
                    break;
                }                
                logger.DebugFormat("Before Sleep - RemoteExecutionID:" + this.executionID);
                Thread.Sleep(sleepInterval);
                counter += sleepInterval;
            }
            logger.InfoFormat("After Montoring loop done.");
            // The event's code overrides even the timeout code, but SendResult still reports 204
            // whenever this method returns true.
            if (processExitEventHandlerCalled)
            {
                logger.DebugFormat("Process has exited(eventHandlerFired)rc:"+this.processExitCodeEventHandler);
                rc = this.processExitCodeEventHandler;//process exited
            }
            return result;
        }

        /// <summary>
        /// This can fire before StartMonitoring creates the thread. The empty catch then absorbs
        /// the failed Interrupt call.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            logger.Info("Exit event received for:" + process.Id);
            this.processExitCodeEventHandler = process.ExitCode;
            processExitEventHandlerCalled = true;
            logger.Info("Process EventHandler ExitCode=" + rc);
            try
            {
                thread.Interrupt();
            }
            catch (Exception) { }
        }
    }


    /// <summary>
    /// An immutable snapshot whose fields are set only by the constructor and read through the
    /// getters.
    /// </summary>
    public class ProcessMonitorResult
    {
        private int pid;
        private int rc;
        private string stdOutput = String.Empty;
        private string stdError = String.Empty;

        public ProcessMonitorResult(int pid, int rc, string stdOutput, string stdError)
        {
            this.pid = pid;
            this.rc = rc;
            this.stdError = stdError;
            this.stdOutput = stdOutput;
        }

        public int GetPid()
        {
            return this.pid;
        }

        public int GetExitCode()
        {
            return this.rc;
        }

        public string GetStdOutput()
        {
            return this.stdOutput;
        }

        public string GetStdError()
        {
            return this.stdError;
        }
    }
}
