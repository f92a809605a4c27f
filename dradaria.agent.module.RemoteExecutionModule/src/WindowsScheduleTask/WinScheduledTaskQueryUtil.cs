using System;
using System.Diagnostics;
using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask
{
    /// <summary>
    /// Runs the task scheduler's command line (schtasks) and reads what it prints.
    /// </summary>
    public class WinScheduledTaskQueryUtil
    {
        public static readonly WinScheduledTaskQueryUtil Instance = new WinScheduledTaskQueryUtil();

        private const string SCHTASKS = "schtasks.exe";
        private const int QUERY_TIMEOUT_MS = 60000;

        private WinScheduledTaskQueryUtil()
        {
        }

        /// <summary>
        /// The detailed state of the task (schtasks /Query /V), asked as the given account when
        /// one is given.
        /// </summary>
        public string runQuery(string taskName, string userName, string password, AgentLog logger)
        {
            string arguments = "/Query /TN \"" + taskName + "\" /FO LIST /V";
            if (!string.IsNullOrEmpty(userName))
            {
                arguments += " /U \"" + userName + "\" /P \"" + password + "\"";
            }
            string output;
            int exitCode = Run(arguments, QUERY_TIMEOUT_MS, logger, out output);
            if (exitCode != 0)
            {
                throw new InvalidOperationException(string.Format("Query of scheduled task {0} failed ({1}): {2}", taskName, exitCode, output));
            }
            return output;
        }

        /// <summary>
        /// Runs schtasks with the arguments and returns its exit code; output holds what it wrote.
        /// </summary>
        internal int Run(string arguments, int timeoutMs, AgentLog logger, out string output)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(SCHTASKS, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                output = process.StandardOutput.ReadToEnd() + error;
                if (!process.WaitForExit(timeoutMs > 0 ? timeoutMs : QUERY_TIMEOUT_MS))
                {
                    process.Kill();
                    throw new TimeoutException("schtasks did not end in time: " + arguments);
                }
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("schtasks {0}: {1} {2}", arguments, process.ExitCode, output);
                }
                return process.ExitCode;
            }
        }
    }
}
