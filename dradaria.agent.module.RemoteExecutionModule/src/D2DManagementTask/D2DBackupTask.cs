using System;
using System.Collections;
using dradaria.agent.framework.util;
using dradaria.agent.IntegratedBackupD2DClient;

namespace dradaria.agent.module.RemoteExecutionModule.D2DManagementTask
{
    /// <summary>
    /// The backup task of the server (type "Backup"): runs a backup of the type the task names
    /// (BackupType, Full when it names none) through the backup manager of this agent.
    /// </summary>
    public class D2DBackupTask : BackupManagerBase
    {
        public const string KEY_BACKUP_TYPE = "BackupType";

        private string backupType = RemoteExecutionTaskKeys.BACKUP_MANAGER_FULL_BACKUP;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, KEY_BACKUP_TYPE, ref backupType);
        }

        protected override void ConstructBackupManagerExecutionInfo()
        {
            BackupManagerTaskExecutionInfo info = new BackupManagerTaskExecutionInfo();
            info.TaskExecutionType = RemoteExecutionTaskKeys.D2D_BACKUP;
            info.BackupType = backupType;
            info.remoteExecutionID = m_taskID;
            SelectCredentials(info);
            ExecuteBackupManagerTask(info);
        }
    }
}
