using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>
    /// Process, folder and version helpers for the remote-support install.
    /// </summary>
    public static class RCUtil
    {
        private const string NRMServiceExe = "\\..\\NRM\\RSMWinService.exe";
        private const int DeleteAttempts = 5;

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RCUtil)));

        /// <summary>
        /// Kills every process of that name; a trailing ".exe" is ignored.
        /// </summary>
        public static void KillProcess(string processName)
        {
            string name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName.Substring(0, processName.Length - 4) : processName;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(10000);
                    if (logger.IsDebugEnabled) logger.DebugFormat("KillProcess: killed {0} ({1})", name, process.Id);
                }
                catch (Exception e)
                {
                    if (logger.IsWarnEnabled) logger.WarnFormat("KillProcess: cannot kill {0} ({1}): {2}", name, process.Id, e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the folder and all it holds, trying again for a while as files are released.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            for (int attempt = 1; Directory.Exists(path); attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (IOException e)
                {
                    if (attempt >= DeleteAttempts) throw;
                    if (logger.IsWarnEnabled) logger.WarnFormat("DeleteFolder: {0} is still in use, trying again: {1}", path, e.Message);
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// File version of the installed remote-support service, e.g. "9.0.0.135". Throws when it
        /// is not installed.
        /// </summary>
        public static string GetNRMVersionAsString()
        {
            string path = Utility.ApplianceBaseDirectory + NRMServiceExe;
            string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            if (string.IsNullOrEmpty(version))
            {
                throw new InvalidOperationException(path + " has no file version");
            }
            return version;
        }
    }
}
