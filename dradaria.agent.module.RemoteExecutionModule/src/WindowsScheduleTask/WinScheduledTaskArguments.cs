using System;
using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask
{
    /// <summary>
    /// What a scheduled task runs: the script (.bat, .cmd or .vbs), the account it runs as (none:
    /// the system account), the folder it starts in, and how long, in milliseconds, each call of
    /// the task scheduler may take.
    /// </summary>
    public class WinScheduledTaskArguments
    {
        public string FilePath;
        public string UserName;
        public string Password;
        public string UserWorkingDirectory;
        public int TimeOut;
        public AgentLog Logger;
    }
}
