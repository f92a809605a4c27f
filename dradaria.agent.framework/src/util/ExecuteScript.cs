using System;
using System.Diagnostics;
using System.IO;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Runs a self-healing script of a task. The script file is taken from the script folder
    /// (RemoteExecutionTaskUtil.GetScriptDir), checked against its digest and run on this machine
    /// with the task's command line; the script itself reaches the target.
    /// </summary>
    public class ExecuteScript
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ExecuteScript)));

        /// <summary>
        /// How long a script may run before it is killed.
        /// </summary>
        private const int SCRIPT_TIMEOUT_MILLISECONDS = 30 * 60 * 1000;

        private readonly string taskID;

        public ExecuteScript(string taskID)
        {
            this.taskID = taskID;
        }

        /// <summary>
        /// Runs the script and waits for it. True when it ends with exit code 0; otherwise false,
        /// with the reason in errorMsg.
        /// </summary>
        /// <param name="scriptName">file name of the script in the script folder</param>
        /// <param name="targetIP">the device the task is about</param>
        /// <param name="commandLine">arguments of the script</param>
        /// <param name="scriptFileDigest">MD5 or SHA1 of the script file; empty skips the check</param>
        public bool Execute(string scriptName, string targetIP, string commandLine, string scriptFileDigest, out string errorMsg)
        {
            errorMsg = string.Empty;
            if (string.IsNullOrEmpty(scriptName))
            {
                errorMsg = "No script given.";
                return false;
            }

            string scriptPath = Path.Combine(RemoteExecutionTaskUtil.GetScriptDir(), Path.GetFileName(scriptName));
            if (!File.Exists(scriptPath))
            {
                errorMsg = "Script file not found: " + scriptPath;
                return false;
            }

            if (!string.IsNullOrEmpty(scriptFileDigest) && !DigestMatches(scriptPath, scriptFileDigest))
            {
                errorMsg = "Script file " + scriptName + " does not match its digest.";
                return false;
            }

            ProcessStartInfo startInfo = CreateStartInfo(scriptPath, commandLine ?? string.Empty);
            startInfo.WorkingDirectory = Path.GetDirectoryName(scriptPath);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, running script {1} {2} for target {3}", taskID, startInfo.FileName, startInfo.Arguments, targetIP);

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                // Both streams are read asynchronously so that a full pipe cannot block the script.
                System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();

                if (!process.WaitForExit(SCRIPT_TIMEOUT_MILLISECONDS))
                {
                    process.Kill();
                    errorMsg = "Script " + scriptName + " did not finish within " + (SCRIPT_TIMEOUT_MILLISECONDS / 60000) + " minutes and was stopped.";
                    return false;
                }
                process.WaitForExit();

                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0}, script output: {1}", taskID, output.Result);

                if (process.ExitCode != 0)
                {
                    string stderr = error.Result.Trim();
                    errorMsg = "Script " + scriptName + " ended with exit code " + process.ExitCode
                        + (stderr.Length > 0 ? ": " + stderr : ".");
                    return false;
                }
            }
            return true;
        }

        private static bool DigestMatches(string path, string digest)
        {
            string md5 = MD5Helper.encodeFile(path).Replace("-", string.Empty);
            if (string.Equals(md5, digest, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals(SHA1Helper.ComputeFileChecksum(path), digest, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The interpreter for the script's kind, chosen by its extension; anything else is run as
        /// a program.
        /// </summary>
        private static ProcessStartInfo CreateStartInfo(string scriptPath, string commandLine)
        {
            string quoted = "\"" + scriptPath + "\"";
            switch (Path.GetExtension(scriptPath).ToLowerInvariant())
            {
                case ".bat":
                case ".cmd":
                    return new ProcessStartInfo("cmd.exe", "/c \"" + quoted + " " + commandLine + "\"");
                case ".vbs":
                case ".js":
                case ".wsf":
                    return new ProcessStartInfo("cscript.exe", "//nologo " + quoted + " " + commandLine);
                case ".ps1":
                    return new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + quoted + " " + commandLine);
                default:
                    return new ProcessStartInfo(scriptPath, commandLine);
            }
        }
    }
}
