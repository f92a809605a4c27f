using System;

namespace dradaria.agent.IntegratedBackupD2DClient
{
    /// <summary>
    /// State of a backup manager job: Status is a RemoteExecutionTaskKeys value (In Progress,
    /// Completed, Failed) or Unknown; Output and Error hold the engine's log of the job.
    /// </summary>
    public class BackupManagerTaskResultsInfo
    {
        public string Status;
        public int jobMonitorID;
        public int PercentCompleted;
        public string Output;
        public string Error;
    }
}
