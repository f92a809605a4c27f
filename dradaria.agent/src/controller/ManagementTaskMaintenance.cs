/*
 * Keeps one shared instance that, once Start is called on a thread of the caller's choosing,
 * checks the recorded task processes every 30 seconds until Stop is called. Each pass reads all
 * records from ManagementTaskMaintenanceConfig and looks up each recorded process. A process that
 * has ended is reported as completed, and one past its timeout is killed and reported as failed.
 * Both reports go to the DataSender queue and then delete the record, while a process still inside
 * its timeout keeps its record for the next pass.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Watches the processes of management tasks that were started before (recorded in
    /// ManagementTaskMaintenanceConfig by the process launcher) and outlived the agent's
    /// knowledge of them: a recorded process that has ended is reported as completed, one that
    /// ran past its timeout is ended and reported as failed; either way its record is removed.
    /// </summary>
    public class ManagementTaskMaintenance
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ManagementTaskMaintenance)));

        /// <summary>
        /// Built on first use of the type, so the record files are made once; a failure there is
        /// only logged and Instance stays usable.
        /// </summary>
        private static readonly ManagementTaskMaintenance instance = new ManagementTaskMaintenance();

        /// <summary>
        /// Time between two checks of the records.
        /// </summary>
        private const int CheckIntervalMilliseconds = 30000;

        /// <summary>
        /// A manual-reset event stays set after Stop, which is why Start resets it before looping.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Makes the record files (in ..\persistence) where they are missing.
        /// </summary>
        private ManagementTaskMaintenance()
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(Utility.ApplianceBaseDirectory, "persistence"));
                ManagementTaskMaintenanceConfig.Instance.CreateInitialFile(Logger);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) { Logger.Error("ManagementTaskMaintenance: cannot create the task record files.", e); }
            }
        }

        public static ManagementTaskMaintenance Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Checks the records until Stop is called.
        /// </summary>
        public void Start()
        {
            if (Logger.IsInfoEnabled) { Logger.Info("ManagementTaskMaintenance started."); }
            // Without this reset, a Start after an earlier Stop would run one check and return.
            this.stopEvent.Reset();
            // The do-while checks once at once; WaitOne then returns true as soon as Stop sets the
            // event, ending the loop without waiting out the 30 seconds.
            do
            {
                try
                {
                    // An exception in one pass skips the records after it until the next pass.
                    this.CheckRecords();
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) { Logger.Error("ManagementTaskMaintenance: checking the task records failed.", e); }
                }
            }
            while (!this.stopEvent.WaitOne(CheckIntervalMilliseconds));
            if (Logger.IsInfoEnabled) { Logger.Info("ManagementTaskMaintenance stopped."); }
        }

        public void Stop()
        {
            this.stopEvent.Set();
        }

        private void CheckRecords()
        {
            ArrayList records = ManagementTaskMaintenanceConfig.Instance.GetRecords(Logger);
            foreach (ManagementTaskMaintenanceConfig.ProcessStatusInfo record in records)
            {
                Process process = FindProcess(record);
                if (process == null)
                {
                    this.Report(record, RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED,
                        string.Format("The task process {0} has ended.", record.ProcessID));
                    continue;
                }

                // StartTime holds the process start in ticks, as FindProcess compares it. With a
                // timeout of 600 and a process started 660 seconds ago, 660 > 600 and the process
                // is killed; a timeout of 0 or less never expires.
                DateTime started = new DateTime(record.StartTime);
                if (record.Timeout > 0 && DateTime.Now - started > TimeSpan.FromSeconds(record.Timeout))
                {
                    try
                    {
                        process.Kill();
                        // A kill or wait that fails is only logged; the task is still reported as
                        // failed and its record removed.
                        process.WaitForExit(10000);
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsWarnEnabled) { Logger.WarnFormat("ManagementTaskMaintenance: cannot end process {0} of task {1}: {2}", record.ProcessID, record.RemoteExecutionID, e.Message); }
                    }
                    this.Report(record, RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED,
                        string.Format("The task process {0} ran longer than {1} seconds and was ended.", record.ProcessID, record.Timeout));
                }
            }
        }

        /// <summary>
        /// The recorded process if it still runs; a process id taken over by a later process (its
        /// start time differs) counts as ended.
        /// </summary>
        private static Process FindProcess(ManagementTaskMaintenanceConfig.ProcessStatusInfo record)
        {
            try
            {
                Process process = Process.GetProcessById(record.ProcessID);
                // A matching id with a different start time means the id now belongs to another
                // process. Exceptions other than ArgumentException are not caught here and end the
                // pass in Start.
                if (process.HasExited || process.StartTime.Ticks != record.StartTime)
                {
                    return null;
                }
                return process;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as ended.
                return null;
            }
        }

        private void Report(ManagementTaskMaintenanceConfig.ProcessStatusInfo record, string status, string message)
        {
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("ManagementTaskMaintenance: task {0}: {1}", record.RemoteExecutionID, message); }

            // The task result carries one device result with the same status and message.
            T_ActivityResult deviceResult = new T_ActivityResult();
            deviceResult.DeviceURI = record.DeviceURI;
            deviceResult.Status = status;
            deviceResult.Message = message;

            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult();
            result.RemoteExecutionTaskID = record.RemoteExecutionID;
            result.Status = status;
            result.StatusMessage = message;
            result.DeviceResults = new T_ActivityResult[] { deviceResult };

            // Queued before the record is deleted, so if queuing throws, the record survives and
            // is tried again on a later pass.
            DataSender.getInstance().EnqueueForSubmit(new DTOResponse(new T_RemoteExecutionTaskResult[] { result }, record.RemoteExecutionID), record.RemoteExecutionID);
            ManagementTaskMaintenanceConfig.Instance.DeleteRecord(record.RemoteExecutionID, Logger);
        }
    }
}
