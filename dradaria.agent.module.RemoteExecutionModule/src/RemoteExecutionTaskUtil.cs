using System;
using System.IO;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Where remote execution scripts and their captured output live: the Scripts folder beside
    /// the agent's bin folder.
    /// </summary>
    public static class RemoteExecutionTaskUtil
    {
        public static string GetScriptDir()
        {
            string dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Scripts"));
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Name of the file the script wrapper writes the standard output of a task into.
        /// </summary>
        public static string GetRemoteExecutionStdOutputFileName(int taskId)
        {
            return "RemoteExecution-" + taskId + "-StdOut.txt";
        }
    }
}
