using System;

namespace dradaria.agent.IntegratedBackupD2DClient
{
    /// <summary>
    /// A backup manager job as a task asks for it: the kind of job (RemoteExecutionTaskKeys
    /// D2D_BACKUP or RECOVERY_POINT_EXPORT), its backup type (Full, Incremental, Verify), the
    /// account it runs as, and once submitted the engine's job id to monitor.
    /// </summary>
    public class BackupManagerTaskExecutionInfo
    {
        public string TaskExecutionType;
        public string BackupType;
        public string UserName;
        public string Password;
        public int remoteExecutionID;
        public int backupJobMonitorID;
    }
}
