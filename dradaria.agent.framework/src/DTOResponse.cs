using System;
using System.Collections.Generic;
using System.Text;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The result of one task, queued to the DataSender. A scan task result carries T_Data (with
    /// states once the thresholds are applied); the other task types carry the server structure
    /// of their kind. getTaskType tells which one is filled.
    /// </summary>
    [Serializable]
    public class DTOResponse
    {
        #region Task types

        public const int TYPE_SCAN_TASK = 0;
        public const int TYPE_ASSET_TASK = 1;
        public const int TYPE_ASSET_TASK_SIMPLE = 2;
        public const int TYPE_INTERFACE_TASK = 3;
        public const int TYPE_REMOTE_EXE_TASK = 4;
        public const int TYPE_REMEDIATION_TASK = 5;
        public const int TYPE_UPGRADE_TASK = 6;
        public const int TYPE_VERITAS_TASK = 7;

        #endregion

        #region Members

        /// <summary>
        /// ScanDetail of the cooked entry that carries the error text of a failed scan.
        /// </summary>
        private const string ErrorScanDetail = "Error";

        private int id;
        private int taskType = TYPE_SCAN_TASK;
        private bool jobCompleted = true;
        private string errorMessage = string.Empty;

        private T_Data[] data;
        private T_DataWithState[] dataWithState;
        private T_AssetData[] assetJobResult;
        private T_InterfaceData[] interfaceJobResult;
        private T_RemoteExecutionTaskResult[] remoteExeJobResult;
        private T_ActionReport[] remediationJobResult;
        private T_UpgradeStatusInfo upgradeStatusInfo;

        #endregion

        #region Constructors

        /// <summary>
        /// An empty scan result: nothing to report.
        /// </summary>
        public DTOResponse()
        {
            this.data = new T_Data[0];
        }

        /// <summary>
        /// A scan result; the task id is taken from the first entry.
        /// </summary>
        public DTOResponse(T_Data[] data)
        {
            this.data = data ?? new T_Data[0];
            if (this.data.Length > 0 && this.data[0] != null && this.data[0].TaskID.HasValue)
            {
                this.id = this.data[0].TaskID.Value;
            }
        }

        /// <summary>
        /// A failed scan: one entry whose cooked data is the error text ("201 ..." style, the
        /// status code first).
        /// </summary>
        public DTOResponse(string taskID, string localScanTime, string errorMessage)
        {
            this.id = int.Parse(taskID);
            this.errorMessage = errorMessage;
            T_Cooked cooked = new T_Cooked();
            cooked.ScanDetail = ErrorScanDetail;
            cooked.CookedData = errorMessage;
            T_Data entry = new T_Data();
            entry.TaskID = this.id;
            entry.LocalScanTime = localScanTime;
            entry.Cooked = new T_Cooked[] { cooked };
            this.data = new T_Data[] { entry };
        }

        /// <summary>
        /// A copy of another response, sharing its result objects.
        /// </summary>
        public DTOResponse(DTOResponse other)
        {
            this.id = other.id;
            this.taskType = other.taskType;
            this.jobCompleted = other.jobCompleted;
            this.errorMessage = other.errorMessage;
            this.SchedulerType = other.SchedulerType;
            this.data = other.data == null ? null : (T_Data[])other.data.Clone();
            this.dataWithState = other.dataWithState == null ? null : (T_DataWithState[])other.dataWithState.Clone();
            this.assetJobResult = other.assetJobResult;
            this.interfaceJobResult = other.interfaceJobResult;
            this.remoteExeJobResult = other.remoteExeJobResult;
            this.remediationJobResult = other.remediationJobResult;
            this.upgradeStatusInfo = other.upgradeStatusInfo;
        }

        /// <summary>
        /// Results of a remote execution task.
        /// </summary>
        public DTOResponse(T_RemoteExecutionTaskResult[] results, int taskID)
        {
            this.id = taskID;
            this.taskType = TYPE_REMOTE_EXE_TASK;
            this.remoteExeJobResult = results;
        }

        /// <summary>
        /// Results of an asset discovery task; simple marks the asset-only (last logged in user)
        /// scan of this machine.
        /// </summary>
        public DTOResponse(T_AssetData[] results, int taskID, bool simple)
        {
            this.id = taskID;
            this.taskType = simple ? TYPE_ASSET_TASK_SIMPLE : TYPE_ASSET_TASK;
            this.assetJobResult = results;
        }

        /// <summary>
        /// Results of an interface discovery task.
        /// </summary>
        public DTOResponse(T_InterfaceData[] results, int taskID)
        {
            this.id = taskID;
            this.taskType = TYPE_INTERFACE_TASK;
            this.interfaceJobResult = results;
        }

        /// <summary>
        /// Reports of a remediation (action) task.
        /// </summary>
        public DTOResponse(T_ActionReport[] results, int taskID)
        {
            this.id = taskID;
            this.taskType = TYPE_REMEDIATION_TASK;
            this.remediationJobResult = results;
        }

        /// <summary>
        /// Status of a module upgrade task.
        /// </summary>
        public DTOResponse(T_UpgradeStatusInfo result, int taskID)
        {
            this.id = taskID;
            this.taskType = TYPE_UPGRADE_TASK;
            this.upgradeStatusInfo = result;
        }

        /// <summary>
        /// Results of a backup (Veritas) discovery task.
        /// </summary>
        public DTOResponse(T_Data[] results, int taskID)
        {
            this.id = taskID;
            this.taskType = TYPE_VERITAS_TASK;
            this.data = results;
        }

        #endregion

        #region Accessors

        public int getId()
        {
            return this.id;
        }

        public int getTaskType()
        {
            return this.taskType;
        }

        /// <summary>
        /// False while a discovery job still has results to send after this one.
        /// </summary>
        public bool isJobCompleted()
        {
            return this.jobCompleted;
        }

        public void setJobCompleted(bool completed)
        {
            this.jobCompleted = completed;
        }

        public string getErrorMessage()
        {
            return this.errorMessage;
        }

        public void setErrorMessage(string message)
        {
            this.errorMessage = message;
        }

        /// <summary>
        /// Schedule type of the discovery job, passed on with asset results.
        /// </summary>
        public string SchedulerType { get; set; }

        public T_AssetData[] getAssetJobResult()
        {
            return this.assetJobResult;
        }

        public T_InterfaceData[] getInterfaceJobResult()
        {
            return this.interfaceJobResult;
        }

        public T_RemoteExecutionTaskResult[] getRemoteExeJobResult()
        {
            return this.remoteExeJobResult;
        }

        public T_ActionReport[] getRemediationJobResult()
        {
            return this.remediationJobResult;
        }

        public T_UpgradeStatusInfo getUpgradeStatusInfo()
        {
            return this.upgradeStatusInfo;
        }

        public T_Data[] getVeritasDiscoJobResult()
        {
            return this.data;
        }

        #endregion

        #region Scan data with state

        /// <summary>
        /// The scan data with states. Until states are set, every T_Data entry is turned into an
        /// entry with the same task, time and cooked data and no state.
        /// </summary>
        public T_DataWithState[] GetDataWithState()
        {
            if (this.dataWithState == null)
            {
                List<T_DataWithState> converted = new List<T_DataWithState>();
                foreach (T_Data entry in this.data ?? new T_Data[0])
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    T_DataWithState withState = new T_DataWithState();
                    withState.TaskID = entry.TaskID;
                    withState.LocalScanTime = entry.LocalScanTime;
                    List<T_CookedWithState> cookedList = new List<T_CookedWithState>();
                    foreach (T_Cooked cooked in entry.Cooked ?? new T_Cooked[0])
                    {
                        T_CookedWithState cookedWithState = new T_CookedWithState();
                        cookedWithState.ScanDetail = cooked.ScanDetail;
                        cookedWithState.CookedData = cooked.CookedData;
                        cookedList.Add(cookedWithState);
                    }
                    withState.Cooked = cookedList.ToArray();
                    converted.Add(withState);
                }
                this.dataWithState = converted.ToArray();
            }
            return this.dataWithState;
        }

        public void setTdataWithState(T_DataWithState[] dataWithState)
        {
            this.dataWithState = dataWithState;
        }

        /// <summary>
        /// Puts the given entry in place of the entry of the same task (or adds it when there is
        /// none).
        /// </summary>
        public void Tdata_2_TdataWithState(T_DataWithState entry)
        {
            List<T_DataWithState> entries = new List<T_DataWithState>(this.GetDataWithState());
            int index = entries.FindIndex(e => e != null && e.TaskID == entry.TaskID);
            if (index >= 0)
            {
                entries[index] = entry;
            }
            else
            {
                entries.Add(entry);
            }
            this.dataWithState = entries.ToArray();
        }

        #endregion

        /// <summary>
        /// Readable text of the whole response, for logs.
        /// </summary>
        public string dumpToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("DTOResponse: TaskID={0}, Type={1}, JobCompleted={2}, Error={3}", this.id, this.taskType, this.jobCompleted, this.errorMessage);
            sb.AppendLine();
            if (this.taskType == TYPE_SCAN_TASK)
            {
                foreach (T_DataWithState entry in this.GetDataWithState())
                {
                    sb.AppendFormat(" Task {0} at {1}", entry.TaskID, entry.LocalScanTime);
                    sb.AppendLine();
                    foreach (T_CookedWithState cooked in entry.Cooked ?? new T_CookedWithState[0])
                    {
                        sb.AppendFormat("  {0} = {1} (state {2})", cooked.ScanDetail, cooked.CookedData, cooked.State);
                        sb.AppendLine();
                    }
                }
            }
            else
            {
                Array results = (Array)this.assetJobResult ?? (Array)this.interfaceJobResult ?? (Array)this.remoteExeJobResult
                    ?? (Array)this.remediationJobResult ?? (Array)this.data;
                if (results != null)
                {
                    sb.AppendFormat(" {0} result(s)", results.Length);
                    sb.AppendLine();
                }
                if (this.upgradeStatusInfo != null)
                {
                    sb.AppendLine(" upgrade status present");
                }
            }
            return sb.ToString();
        }
    }
}
