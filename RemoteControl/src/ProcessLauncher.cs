using System;
using System.Diagnostics;
using dradaria.agent.framework;

namespace RemoteControl
{
    /// <summary>
    /// Runs a program hidden and waits for it, up to a limit.
    /// </summary>
    public class ProcessLauncher
    {
        /// <summary>
        /// Exit code of the program; TimedOutExitCode when it was killed at the limit.
        /// </summary>
        public class ProcessExecutionResult
        {
            public int ExitCode;
        }

        public const int TimedOutExitCode = -1;

        /// <param name="timeoutSeconds">how long to wait before the program is killed</param>
        public ProcessExecutionResult LaunchProcess(string fileName, string arguments, int timeoutSeconds, AgentLog logger)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            ProcessExecutionResult result = new ProcessExecutionResult();
            using (Process process = Process.Start(startInfo))
            {
                if (process.WaitForExit(timeoutSeconds * 1000))
                {
                    result.ExitCode = process.ExitCode;
                }
                else
                {
                    if (logger != null && logger.IsWarnEnabled) logger.WarnFormat("LaunchProcess: {0} did not end within {1} s and is killed", fileName, timeoutSeconds);
                    process.Kill();
                    result.ExitCode = TimedOutExitCode;
                }
            }
            return result;
        }
    }
}
