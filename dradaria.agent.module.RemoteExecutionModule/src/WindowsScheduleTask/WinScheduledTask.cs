using System;
using System.IO;

namespace dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask
{
    /// <summary>
    /// A script run through the Windows task scheduler: registered as a run-once task named after
    /// the script, started at once, and removed from the scheduler's list when done.
    /// </summary>
    public class WinScheduledTask
    {
        public WinScheduledTaskArguments Arguments;
        public string TaskName;

        /// <summary>
        /// Registers the script as a task (as the account of the arguments, or the system account)
        /// and starts it.
        /// </summary>
        public void AddTaskToWindowsScheduler(WinScheduledTaskArguments arguments)
        {
            Arguments = arguments;
            TaskName = "RemoteExecution-" + Path.GetFileNameWithoutExtension(arguments.FilePath) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss");

            string command = arguments.FilePath.EndsWith(".vbs", StringComparison.OrdinalIgnoreCase)
                ? "cscript.exe //B \\\"" + arguments.FilePath + "\\\""
                : "cmd.exe /C \\\"" + arguments.FilePath + "\\\"";
            if (!string.IsNullOrEmpty(arguments.UserWorkingDirectory))
            {
                command = "cmd.exe /C cd /D \\\"" + arguments.UserWorkingDirectory + "\\\" && " + command;
            }
            string create = "/Create /F /SC ONCE /ST 00:00 /TN \"" + TaskName + "\" /TR \"" + command + "\"";
            create += string.IsNullOrEmpty(arguments.UserName)
                ? " /RU SYSTEM"
                : " /RU \"" + arguments.UserName + "\" /RP \"" + arguments.Password + "\"";

            Schtasks(create);
            Schtasks("/Run /TN \"" + TaskName + "\"");
            if (arguments.Logger != null && arguments.Logger.IsInfoEnabled)
            {
                arguments.Logger.InfoFormat("Scheduled task {0} runs {1}.", TaskName, arguments.FilePath);
            }
        }

        public void RemoveScheduledTaskFromTheList()
        {
            Schtasks("/Delete /F /TN \"" + TaskName + "\"");
        }

        private void Schtasks(string arguments)
        {
            string output;
            int exitCode = WinScheduledTaskQueryUtil.Instance.Run(arguments, Arguments.TimeOut, Arguments.Logger, out output);
            if (exitCode != 0)
            {
                throw new InvalidOperationException(string.Format("schtasks {0} failed ({1}): {2}", arguments.Split(' ')[0], exitCode, output));
            }
        }
    }
}
