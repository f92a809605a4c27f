using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.Selfhealing;

namespace dradaria.agent.controller
{
    /// <summary>
    /// One worker of an NThreadPool. ProcessRequest hands it a task: the worker loads the task's
    /// module (InstanceFactory), runs Execute, rates a scan result against the task thresholds,
    /// starts the self-healing action of a failed task, and queues the response to the
    /// DataSender.
    /// </summary>
    public class NWorkerThread
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NWorkerThread)));

        private readonly Thread thread;
        private readonly object stateLock = new object();
        private bool reserved;
        private bool closing;
        private DTORequest request;

        public NWorkerThread(string name)
        {
            this.thread = new Thread(this.Run);
            this.thread.Name = name;
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        public bool IsBusy
        {
            get { lock (this.stateLock) { return this.reserved; } }
        }

        /// <summary>
        /// Claims the worker for one task; false when it is busy or closing.
        /// </summary>
        internal bool TryReserve()
        {
            lock (this.stateLock)
            {
                if (this.reserved || this.closing)
                {
                    return false;
                }
                this.reserved = true;
                return true;
            }
        }

        /// <summary>
        /// Starts the task on this worker. Returns false when the worker was not reserved for it
        /// or is closing; the task is then not run.
        /// </summary>
        public bool ProcessRequest(DTORequest taskRequest)
        {
            lock (this.stateLock)
            {
                if (!this.reserved || this.closing || this.request != null || taskRequest == null)
                {
                    return false;
                }
                this.request = taskRequest;
                Monitor.PulseAll(this.stateLock);
                return true;
            }
        }

        internal void Close()
        {
            lock (this.stateLock)
            {
                this.closing = true;
                Monitor.PulseAll(this.stateLock);
            }
            if (!this.thread.Join(30000))
            {
                if (Logger.IsWarnEnabled) { Logger.WarnFormat("{0}: the running task did not end in time.", this.thread.Name); }
            }
        }

        private void Run()
        {
            while (true)
            {
                DTORequest current;
                lock (this.stateLock)
                {
                    while (this.request == null && !this.closing)
                    {
                        Monitor.Wait(this.stateLock);
                    }
                    if (this.closing)
                    {
                        return;
                    }
                    current = this.request;
                }

                try
                {
                    this.Execute(current);
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) { Logger.Error(string.Format("{0}: task {1} failed.", this.thread.Name, current.TaskID), e); }
                }
                finally
                {
                    current.setScanStatus(false);
                    lock (this.stateLock)
                    {
                        this.request = null;
                        this.reserved = false;
                    }
                }
            }
        }

        private void Execute(DTORequest taskRequest)
        {
            if (!taskRequest.ScanInProgress())
            {
                taskRequest.setScanStatus(true);
            }
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("{0}: running task {1} (service {2}) with {3} / {4}.", this.thread.Name, taskRequest.TaskID, taskRequest.ServiceID, taskRequest.DLLName, taskRequest.ImplementationClassName); }

            if (string.IsNullOrEmpty(taskRequest.DLLName) || string.IsNullOrEmpty(taskRequest.ImplementationClassName))
            {
                throw new Exception(string.Format("No module is known for task {0} of service {1}.", taskRequest.TaskID, taskRequest.ServiceID));
            }

            NBaseModule module = InstanceFactory.GetInstanceOfClass(taskRequest.DLLName, taskRequest.ImplementationClassName);
            if (module == null)
            {
                throw new Exception(string.Format("{0} in {1} is no task module.", taskRequest.ImplementationClassName, taskRequest.DLLName));
            }

            DTOResponse response = module.Execute(taskRequest);
            if (response == null)
            {
                if (Logger.IsDebugEnabled) { Logger.DebugFormat("Task {0}: the module returned nothing to submit.", taskRequest.TaskID); }
                return;
            }

            if (response.getTaskType() == DTOResponse.TYPE_SCAN_TASK)
            {
                this.RateScanResult(taskRequest, response);
            }

            if (taskRequest.Submit)
            {
                DataSender.getInstance().EnqueueForSubmit(response, taskRequest.TaskID);
                if (Logger.IsDebugEnabled) { Logger.DebugFormat("Task {0}: result queued for submission.", taskRequest.TaskID); }
            }
        }

        /// <summary>
        /// Sets the state of every scan detail from the task thresholds, keeps the worst one as
        /// the task's last state, and runs the self-healing of a failed task. While the checks
        /// after a self-healing action go on, their results are not submitted; the result of the
        /// action itself is.
        /// </summary>
        private void RateScanResult(DTORequest taskRequest, DTOResponse response)
        {
            T_ThresholdConfiguration[] thresholds = taskRequest.getTaskParameter()[DTORequestBuilder.KEY_THRESHOLDS] as T_ThresholdConfiguration[];
            List<int> states = new List<int>();
            foreach (T_DataWithState data in response.GetDataWithState())
            {
                foreach (T_CookedWithState cooked in data.Cooked ?? new T_CookedWithState[0])
                {
                    int? state = GetState(thresholds, cooked);
                    if (state.HasValue)
                    {
                        cooked.State = state;
                        states.Add(state.Value);
                    }
                }
            }

            int? worst = StatePriority.Instance.GetWorstState(states);
            if (worst.HasValue)
            {
                taskRequest.LastState = worst.Value;
            }

            bool failed = worst.HasValue && StatePriority.Instance.IsFailed(worst.Value);
            if (!failed || string.IsNullOrEmpty(taskRequest.SHType) || response.GetDataWithState().Length == 0)
            {
                taskRequest.RemediationInProgress = false;
                taskRequest.PostRetryCount = 0;
                taskRequest.Submit = true;
                return;
            }

            if (taskRequest.RemediationInProgress && taskRequest.PostRetryCount >= taskRequest.MaxPostRetries)
            {
                // The checks after the action are over and the task still fails: the failure is
                // reported and the next failed run may start a new action.
                taskRequest.RemediationInProgress = false;
                taskRequest.PostRetryCount = 0;
                taskRequest.Submit = true;
                return;
            }

            bool actionRuns = !taskRequest.RemediationInProgress && taskRequest.PostRetryCount < 1;
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("Task {0} failed; self-healing {1} ({2}).", taskRequest.TaskID, taskRequest.SHType, actionRuns ? "action" : "check after the action"); }
            new Remediate().LaunchHealing(taskRequest, response);
            taskRequest.Submit = actionRuns;
        }

        /// <summary>
        /// The state of the first threshold of the scan detail that the value meets; null when the
        /// detail has no thresholds or none is met.
        /// </summary>
        private static int? GetState(T_ThresholdConfiguration[] thresholds, T_CookedWithState cooked)
        {
            if (thresholds == null)
            {
                return null;
            }
            foreach (T_ThresholdConfiguration configuration in thresholds)
            {
                if (configuration == null || !string.Equals(configuration.ScanDetail, cooked.ScanDetail, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (T_ThresholdBasicConfiguration threshold in configuration.Thresholds ?? new T_ThresholdBasicConfiguration[0])
                {
                    if (threshold != null && threshold.State.HasValue && Meets(cooked.CookedData, threshold.Operator, threshold.Value))
                    {
                        return threshold.State.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Compares the value with the threshold value: as numbers when both are numbers, else as
        /// text (equal, not equal, contains).
        /// </summary>
        internal static bool Meets(string value, string op, string thresholdValue)
        {
            if (value == null || thresholdValue == null || op == null)
            {
                return false;
            }
            op = op.Trim();
            decimal number;
            decimal limit;
            if (decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                decimal.TryParse(thresholdValue.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out limit))
            {
                switch (op)
                {
                    case "<": return number < limit;
                    case "<=": return number <= limit;
                    case ">": return number > limit;
                    case ">=": return number >= limit;
                    case "=":
                    case "==": return number == limit;
                    case "!=":
                    case "<>": return number != limit;
                }
            }
            switch (op.ToLowerInvariant())
            {
                case "=":
                case "==": return string.Equals(value.Trim(), thresholdValue.Trim(), StringComparison.OrdinalIgnoreCase);
                case "!=":
                case "<>": return !string.Equals(value.Trim(), thresholdValue.Trim(), StringComparison.OrdinalIgnoreCase);
                case "contains": return value.IndexOf(thresholdValue, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return false;
        }
    }
}
