/*
 * Base for AVDefender status modules: derived classes fill a task ID and a scan detail collection
 * typed by their own enum, and PrintLogs writes both to the debug log. A static helper turns a
 * Windows service controller status into its display name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.submitter;

namespace dradaria.agent.AVDefenderModule
{
    public abstract class AVDefenderAbstractStatusService<T_ScanDetailsEnum> : NBaseModule
    {
        public void PrintLogs()
        {

            // The collection's string dump is only built when debug logging is on.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("TaskID = {0}", this.taskID);
                // The collection may not have been set yet; when it is null, only the task ID is
                // logged.
                if (this.scanDetails != null)
                {
                    Logger.Debug(this.scanDetails.PrintContentsToString());
                }
            }
        }

        /// <summary>
        /// Starts empty; this class itself never reads or fills it.
        /// </summary>
        protected Dictionary<string, string> requiredServices = new Dictionary<string, string>();

        //variable
        protected string taskID;
        protected ScanDetailCollection<T_ScanDetailsEnum> scanDetails;

        public AVDefenderAbstractStatusService() : base()
        {
            // Every derived module reports this same module name.
            this.moduleName = "AVDefenderModule.dll";
        }

        protected static string GetServiceStatus(System.ServiceProcess.ServiceControllerStatus status)
        {
            switch (status)
            {
                case System.ServiceProcess.ServiceControllerStatus.Stopped:
                    {
                        return "Stopped";
                    }
                case System.ServiceProcess.ServiceControllerStatus.StartPending:
                    {
                        return "StartPending";
                    }
                case System.ServiceProcess.ServiceControllerStatus.StopPending:
                    {
                        return "StopPending";
                    }
                case System.ServiceProcess.ServiceControllerStatus.Running:
                    {
                        return "Running";
                    }
                case System.ServiceProcess.ServiceControllerStatus.ContinuePending:
                    {
                        return "ContinuePending";
                    }
                case System.ServiceProcess.ServiceControllerStatus.PausePending:
                    {
                        return "PausePending";
                    }
                case System.ServiceProcess.ServiceControllerStatus.Paused:
                    {
                        return "Paused";
                    }
            }
            // Any value outside the seven listed cases also reads as Stopped, so the result is
            // never null.
            return "Stopped";
        }
    }
}
