using System;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    /// <summary>
    /// A remote control session program of a remote execution task: its process, start and end,
    /// and its result. ExitCode 0 started (or ended cleanly), 1 failed to download or start, 2
    /// refused by the user or not allowed in time; TimeoutReached 1 when the user did not answer
    /// in time.
    /// </summary>
    [Serializable]
    public class NTRProcessStatus
    {
        public string RemoteExecutionID;
        public string SessionCode;
        public int ProcessID;
        public string StartTime;
        public string CompletionTime;
        public int ExitCode;
        public string Output;
        public int TimeoutReached;
    }
}
