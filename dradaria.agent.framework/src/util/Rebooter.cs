using System;
using System.Diagnostics;
using System.Globalization;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Shuts down or restarts this machine through the system's shutdown command.
    /// </summary>
    public class Rebooter
    {
        /// <summary>
        /// Asks the system to restart (reboot) or power off this machine after delaySeconds.
        /// </summary>
        /// <param name="reboot">restart instead of powering off</param>
        /// <param name="force">close running programs without asking</param>
        /// <param name="delaySeconds">seconds before the shutdown starts</param>
        /// <param name="comment">reason shown to the logged-on users</param>
        /// <exception cref="InvalidOperationException">the shutdown command failed</exception>
        public void ShutdownLocal(bool reboot, bool force, int delaySeconds, string comment)
        {
            string arguments = string.Format(CultureInfo.InvariantCulture, "{0}{1} /t {2} /c \"{3}\"",
                reboot ? "/r" : "/s",
                force ? " /f" : string.Empty,
                Math.Max(0, delaySeconds),
                (comment ?? string.Empty).Replace("\"", "'"));

            ProcessStartInfo startInfo = new ProcessStartInfo("shutdown.exe", arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("shutdown.exe " + arguments + " failed with exit code " + process.ExitCode);
                }
            }
        }
    }
}
