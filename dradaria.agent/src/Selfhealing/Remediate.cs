/*
 * Runs one self-healing action for a monitoring task and records the outcome on the task's request
 * and response. LaunchHealing copies the request, response, task ID and target into fields, resets
 * the batch count once its window has passed, and calls SHPostRetry, which either starts a
 * remediation or counts a post-retry. A remediation queues an InProgress status through
 * SH_TaskSubmit, dispatches on SHType to ServiceRestart, ExecuteScript or ExecuteAutomationPolicy,
 * and writes the final status onto the request and the first data entry. The public execute
 * methods read fields that LaunchHealing sets, so LaunchHealing must run first on the instance.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using System;

namespace dradaria.agent.Selfhealing
{
    /// <summary>
    /// Per-task state lives in instance fields that each LaunchHealing call overwrites, so one
    /// instance handling two tasks at once would mix their request, response and target.
    /// </summary>
    public class Remediate
    {

        public Remediate()
        {
        }

        /// <summary>
        /// Set by LaunchHealing and read by the helpers below. TargetIP is the task's
        /// Keys.TARGET_URI parameter and decides between a local and a remote service restart.
        /// </summary>
        DTORequest m_dtoRequest;
        DTOResponse m_dtoResponse;
        String TaskID;
        String TargetIP;

        static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Remediate)));

        /// <summary>
        /// Always returns true; whether the action succeeded is reported only through the status
        /// written onto the request and response objects.
        /// </summary>
        public bool LaunchHealing(DTORequest dtoRequest, DTOResponse dtoResponse)
        {
            m_dtoRequest = dtoRequest;
            m_dtoResponse = dtoResponse;
            TaskID = m_dtoRequest.TaskID.ToString();
            TargetIP = (string)m_dtoRequest.getTaskParameter()[Keys.TARGET_URI];

            // Batch window: once SHMaxCountInterval seconds have passed since the batch began, the
            // count drops to zero and the start time is cleared, so the next remediation in
            // SHPostRetry opens a new batch at count 1. Example: a batch started 700 seconds ago
            // with an interval of 600 resets, since 700 >= 600; at 500 seconds it keeps counting.
            if(m_dtoRequest.SHBatchStartTm != null) {
                TimeSpan durationSinceStart = DateTime.Now.Subtract((DateTime)m_dtoRequest.SHBatchStartTm);
                if (durationSinceStart.TotalSeconds >= m_dtoRequest.SHMaxCountInterval) {
                    m_dtoRequest.SHCurrentCount = 0;
                    this.m_dtoRequest.SHBatchStartTm = null;
                    if(Logger.IsInfoEnabled)
                    Logger.InfoFormat("TaskId : {0}, SHCurrentCount is set to Zero.", TaskID);
                }
            }

            SHPostRetry();

            dtoResponse = this.m_dtoResponse;
            dtoRequest  = this.m_dtoRequest;
            
            return true;
        }


        
        /// <summary>
        /// Two modes: a request with no post-retries and no remediation in progress gets one
        /// remediation and a new scan interval; any other request only counts post-retries.
        /// </summary>
        private void SHPostRetry()
        {
            if (m_dtoRequest.PostRetryCount < 1 && !m_dtoRequest.RemediationInProgress)
            {
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("TaskId : {0} inside SHPostRetry()- Execute_script/Restart_service ", TaskID);
                // Set before the action runs, so every later call on this request takes the
                // post-retry branch rather than starting a second remediation; nothing in this
                // class sets it back to false.
                m_dtoRequest.RemediationInProgress = true; 
                // Publishes the InProgress status before the action, which for a service restart
                // can wait several minutes; that status carries the retry count from before the
                // update below.
                SH_TaskSubmit(m_dtoRequest.SHType);
                // A null start time means no open batch, so a new one starts now at count 1;
                // otherwise the existing count goes up by one, and that value is reported as
                // NumberOfRetries.
                if (m_dtoRequest.SHBatchStartTm == null)
                {
                    m_dtoRequest.SHBatchStartTm = DateTime.Now;
                    m_dtoRequest.SHCurrentCount = 1;
                }
                else
                {
                    m_dtoRequest.SHCurrentCount++;
                }

                string ErrorMsg = "";
                T_DataWithState[] dataWithState = m_dtoResponse.GetDataWithState();
                // Only the first entry gets the status; an empty array throws here.
                T_DataWithState tdata = dataWithState[0];

                dradaria.agent.framework.serverproxy.T_SelfHealStatus shStatus = new dradaria.agent.framework.serverproxy.T_SelfHealStatus();
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("TaskId : {0}, inside SHPostRetry()- SHType = {1}",TaskID, m_dtoRequest.SHType);

                // All three branches map the action's result the same way: false gives Failed with
                // the message, true with an empty message gives Success, and true with a message
                // gives SuccessWithErrors. An SHType that matches no case leaves SelfHealStatus
                // unset, while the count and type are still recorded below.
                switch (m_dtoRequest.SHType)
                {
                    case "restartservice":
                        // PauseAfterSH doubles as the wait timeout, in minutes, for each stop and
                        // start.
                        if (ServiceRestart(m_dtoRequest.SHServiceName, m_dtoRequest.PauseAfterSH, TaskID.ToString(), out ErrorMsg))
                        {
                            if (string.IsNullOrEmpty(ErrorMsg))
                                shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                            else
                            {
                                shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                shStatus.Message = ErrorMsg;
                            }
                        }
                        else
                        {
                            shStatus.SelfHealStatus = RemediationKeys.SH_FAILED;
                            shStatus.Message = ErrorMsg;
                        }

                        shStatus.SelfHealTypeDetail = m_dtoRequest.SHServiceName;
                        break;
                    case "runscript":

                        if (this.ExecuteScript(out ErrorMsg))
                        {
                            shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                            if (string.IsNullOrEmpty(ErrorMsg))
                                shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                            else
                            {
                                shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                shStatus.Message = ErrorMsg;
                            }
                        }
                        else
                        {
                            shStatus.SelfHealStatus = RemediationKeys.SH_FAILED;
                            shStatus.Message = ErrorMsg;
                        }

                        shStatus.SelfHealTypeDetail = m_dtoRequest.SHSelectedScript;
                        break;
                    case "automationpolicy":
                        if (this.ExecuteAutomationPolicy(out ErrorMsg))
                        {
                            if (string.IsNullOrEmpty(ErrorMsg))
                                shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                            else
                            {
                                shStatus.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                shStatus.Message = ErrorMsg;
                            }
                        }
                        else
                        {
                            shStatus.SelfHealStatus = RemediationKeys.SH_FAILED;
                            shStatus.Message = ErrorMsg;
                        }

                        shStatus.SelfHealTypeDetail = m_dtoRequest.SHServiceName;
                        break;
                }
                    // The final status replaces the InProgress one on the request and in the
                    // response's first entry; Submit is cleared here as in SH_TaskSubmit.
                    shStatus.NumberOfRetries = m_dtoRequest.SHCurrentCount;
                    shStatus.SelfHealType = m_dtoRequest.SHType;
                    tdata.SelfHealing = shStatus;
                    m_dtoRequest.SelfhealStatus = shStatus;
                    m_dtoRequest.Submit = false;
                    m_dtoResponse.Tdata_2_TdataWithState(tdata);

                if (m_dtoRequest.SHType == "restartservice")
                {
                    m_dtoRequest.setScanInterval(60); //one minute
                    //One minute wait till the service is started, if the service doesnt start next post retry iteration will be evaluated.

                }
                else
                {
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("TaskId : {0}, Set the scan interval(PauseAfterSH) to {1}", TaskID, m_dtoRequest.PauseAfterSH * 60);
                    // PauseAfterSH is in minutes and the scan interval in seconds, so 5 becomes
                    // 300.
                    m_dtoRequest.setScanInterval(m_dtoRequest.PauseAfterSH * 60);
                }
            }
            else
            {
                // Post-retry counting: each call bumps PostRetryCount and reschedules after
                // PostRetryInterval until MaxPostRetries is reached, after which a call changes
                // nothing. Example with MaxPostRetries 3: the remediation call leaves the count at
                // 0, the next three calls raise it to 1, 2 and 3, and the fifth call does nothing.
                if (m_dtoRequest.PostRetryCount < m_dtoRequest.MaxPostRetries)
                {
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("TaskId : {0}, inside SHPostRetry()- Post retry", TaskID);
                    m_dtoRequest.PostRetryCount++;
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("TaskId : {0}, Post re-try count = {1}", TaskID, m_dtoRequest.PostRetryCount);
                    m_dtoRequest.setScanInterval(m_dtoRequest.PostRetryInterval);
                    m_dtoRequest.Submit = false;
                }

            }
        }

        /// <summary>
        /// Stops running dependents, stops the service, starts it, then starts any dependent that
        /// is not running, with each wait bounded by the same timeout. Returns false when
        /// self-restart is refused, the service fails to start, or an exception escapes the
        /// per-step handlers. Failures on dependents or on stopping only add text to ErrorMsg and
        /// still return true, which SHPostRetry reports as SuccessWithErrors.
        /// </summary>
        public bool ServiceRestart(string ServiceName, double TimoutMinutes, string TaskID, out string ErrorMsg)
        {
            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} started.", TaskID, ServiceName);

            // The service hosting this agent is refused by a substring match on its display name,
            // and which name is checked depends on the deploy type; ErrorMsg explains the refusal.
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.LocalServiceMonitoring)
            {
                if (ServiceName.Contains("Windows Software Probe Service"))
                {
                     if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} skipped. Probe service cannot be restarted by itself", TaskID, ServiceName);
                    ErrorMsg = "Probe service cannot be restarted by itself";
                    return false;
                }
            }
            else
            {
                if (ServiceName.Contains("Windows Agent Service"))
                {
                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} skipped. Agent service cannot be restarted by itself", TaskID, ServiceName);
                    ErrorMsg = "Agent service cannot be restarted by itself";
                    return false;
                }
            }
           
            WNetConnection netConnection = null;
			
            ErrorMsg = "";
            string failedToStartService = "";
            bool isServiceRestarted = true;

            System.ServiceProcess.ServiceController service = null;
            try
            {
                // A remote target first gets an authenticated connection to its ADMIN$ share using
                // the agent credentials, then a controller bound to that machine; the finally
                // block disconnects that connection whatever happens.
                if (!Utility.IsLocalHost(TargetIP)) //Remote service restart
                {
                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("TaskId : {0}, Selfhealing : Service restart for REMOTE machine.", TaskID);
                    String userName = CredentialsConfig.Instance.AgentUserName;
                    String password = CredentialsConfig.Instance.AgentPassword;
                    netConnection = new WNetConnection(userName, password, "\\\\" + TargetIP + "\\ADMIN$");
                    netConnection.Connect();

                    service = new System.ServiceProcess.ServiceController(ServiceName, TargetIP);

                }
                else//Local service restart
                {
                    service = new System.ServiceProcess.ServiceController(ServiceName);
                }

                
                // Timeouts below one minute, including zero and negative values, fall back to 3
                // minutes: 0.5 becomes 180 seconds, while 2 stays 120.
                if (TimoutMinutes < 1)
                    TimoutMinutes = 3;
                TimeSpan timeout = TimeSpan.FromSeconds(TimoutMinutes * 60);
                // Read once and reused for the restart pass, so dependents are started in the same
                // order they were stopped. Reading it throws for a missing service, which the
                // outer catch reports.
                System.ServiceProcess.ServiceController[] dependentServices = service.DependentServices;

                // Each dependent failure is appended to ErrorMsg, comma-separated after the first
                // entry, and does not stop the loop.
                foreach (System.ServiceProcess.ServiceController s in dependentServices)
                {
                    try
                    {
                        if (s.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            s.Stop();
                            s.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                        }

                    }
                    catch(Exception )
                    {
                        if(string.IsNullOrEmpty(ErrorMsg))
                         ErrorMsg = ErrorMsg + " Failed to stop the dependent service: " + s.DisplayName;
                        else
                         ErrorMsg = ErrorMsg + ", Failed to stop the dependent service: " + s.DisplayName;
                    }
                }

                // A stop failure is only noted; the start step below still runs.
                try
                {
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                    }

                }
                catch(Exception )
                {
                    if (string.IsNullOrEmpty(ErrorMsg))
                        ErrorMsg = ErrorMsg + " Failed to stop the service: " + service.DisplayName;
                    else
                        ErrorMsg = ErrorMsg + ", Failed to stop the service: " + service.DisplayName; 
                }

                try
                {
                    // Start runs whenever the service is not running, even if stopping failed; a
                    // failure here is the only per-step error that makes the result false.
                    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                    }

                }
                catch(Exception )
                {
                    failedToStartService = "failed";
                    isServiceRestarted = false;
                    ErrorMsg = ErrorMsg + " Failed to start the service: " + service.DisplayName;
                }

                // A dependent that fails to start only adds to ErrorMsg; the result stays as the
                // main service's start left it.
                foreach (System.ServiceProcess.ServiceController s in dependentServices)
                {
                    try
                    {
                        if (s.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            s.Start();
                            s.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                        }
                    }
                    catch(Exception )
                    {
                        if(failedToStartService == "failed")
                         isServiceRestarted = false;
                        
                        if(string.IsNullOrEmpty(ErrorMsg))
                         ErrorMsg = ErrorMsg + " Failed to start the dependent service: " + s.DisplayName;
                        else
                         ErrorMsg = ErrorMsg + ", Failed to start the dependent service: " + s.DisplayName;
                    }
                }
                if (string.IsNullOrEmpty(ErrorMsg))
                {
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} completed.", TaskID, ServiceName);
                }
                else
                {
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} completed with error(s): {2}.", TaskID, ServiceName, ErrorMsg);
                }
            }
            catch (Exception e)
            {
                // Reached for errors outside the per-step handlers, such as the share connection
                // or reading the dependents of a missing service; the exception message is
                // appended to ErrorMsg.
                ErrorMsg = ErrorMsg + " Failed to stop the service: " + ServiceName + e.Message;
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} falied with error {2}.", TaskID, ServiceName, e);
                
                isServiceRestarted = false;
            }
            finally
            {
                if (netConnection != null)
                    netConnection.Disconnect();
            }
            return isServiceRestarted;
        }

        /// <summary>
        /// Runs the selected script against TargetIP with the request's command line and digest.
        /// Returns the runner's result, or false with the exception message in ErrorMsg if it
        /// throws.
        /// </summary>
        public bool ExecuteScript(out string ErrorMsg)
        {
            bool executed = false;
            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("TaskId : {0}, Selfhealing : ExecuteScript for script {1} started.", TaskID, m_dtoRequest.SHSelectedScript);

            try
            {
                ExecuteScript executeScript = new ExecuteScript(TaskID);
                executed = executeScript.Execute(m_dtoRequest.SHSelectedScript, TargetIP, m_dtoRequest.SHCommandLine, m_dtoRequest.ScriptFileDigest, out ErrorMsg);

                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("TaskId : {0}, Selfhealing : Execute script {1} completed", TaskID, m_dtoRequest.SHSelectedScript);
            }
            catch(Exception e)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("TaskId : {0}, Selfhealing : Execute script {1} failed. Error(s) - {2}", TaskID, m_dtoRequest.SHSelectedScript, e.Message);
                ErrorMsg = e.Message;
            }
            return executed;
        }

        /// <summary>
        /// Validates the policy parameters before running anything. Invalid parameters return false
        /// with the validation message, and any exception returns false with its message.
        /// </summary>
        public bool ExecuteAutomationPolicy(out string ErrorMsg)
        {
            bool executed = false;
            ErrorMsg = null;

            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("TaskId : {0}, Selfhealing : ExecuteAutomationPolicy for script {1} started.", TaskID, m_dtoRequest.SHSelectedScript);

            try
            {
                string validationResult = null;
                AutomationManager.AMExecutionParameters executionParams = ValidateAutomationPolicySHParams(out validationResult);

                if (string.IsNullOrEmpty(validationResult))
                {
                    ExecuteAutomationPolicy executeAutomationPolicy = new ExecuteAutomationPolicy();
                    executed = executeAutomationPolicy.Execute(TaskID, executionParams, out ErrorMsg);

                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("TaskId : {0}, Selfhealing : ExecuteAutomationPolicy completed", TaskID);
                }
                else {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat("TaskId : {0}, Selfhealing : ExecuteAutomationPolicy parameters are not valid. Error: {1}", TaskID, validationResult);
                    ErrorMsg = validationResult;
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("TaskId : {0}, Selfhealing : ExecuteAutomationPolicy {1} failed. Error(s) - {2}", TaskID, m_dtoRequest.SHSelectedScript, e.Message);
                ErrorMsg = e.Message;
            }
            return executed;
        }

        /// <summary>
        /// Returns null with a message only for an empty dictionary. Otherwise it returns
        /// parameters even when a key is absent, leaving that value null; keys match exactly and
        /// case-sensitively.
        /// </summary>
        private AutomationManager.AMExecutionParameters ValidateAutomationPolicySHParams(out string ValidationMessage)
        {
            ValidationMessage = null;
            // A null dictionary throws at Count, and the catch in ExecuteAutomationPolicy turns
            // that into a failure.
            System.Collections.Generic.Dictionary<string, string> automationPolicyParams = m_dtoRequest.AutomationPolicySHParams;
            if (automationPolicyParams.Count < 1)
            {
                ValidationMessage = "AutomationPolicy Selfheal parameters are not valid";
                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("TaskId : {0}, ValidateAutomationPolicySHParams : Failed - AutomationPolicy Selfheal parameters are not valid", TaskID);
                return null;
            }

            string automationPolicyUUID = null;
            string automationPolicyInputParams = null;

            
            foreach (string paraKey in automationPolicyParams.Keys)
            {
                if (paraKey.Equals("automationPolicyUUID"))
                    automationPolicyUUID = automationPolicyParams[paraKey];                
                // The input parameters arrive Base64-encoded and are decoded as UTF-8 text.
                if (paraKey.Equals("automationmanagertaskparameters"))
                    automationPolicyInputParams = Utility.Base64DecodeUTF8(automationPolicyParams[paraKey]);
                
            }
            AutomationManager.AMExecutionParameters execParams = new AutomationManager.AMExecutionParameters(automationPolicyUUID, automationPolicyInputParams);
            return execParams;
        }
        /// <summary>
        /// Publishes an InProgress status before the action. It writes the status onto the request
        /// and the first data entry, then enqueues a response whose data array is an XML deep
        /// clone, so the queued data shares no objects with the live response that SHPostRetry
        /// keeps editing.
        /// </summary>
        private void SH_TaskSubmit(String SHType)
        {
            T_DataWithState[] dataWithState = m_dtoResponse.GetDataWithState();
            T_DataWithState tdata = dataWithState[0];

            dradaria.agent.framework.serverproxy.T_SelfHealStatus shStatus = new dradaria.agent.framework.serverproxy.T_SelfHealStatus();
            shStatus.SelfHealStatus = RemediationKeys.SH_INPROGRESS;
            shStatus.SelfHealType = SHType;
            shStatus.NumberOfRetries = m_dtoRequest.SHCurrentCount;
            // Any type other than restartservice, automationpolicy included, reports the selected
            // script as its detail.
            shStatus.SelfHealTypeDetail = (m_dtoRequest.SHType == "restartservice") ? m_dtoRequest.SHServiceName : m_dtoRequest.SHSelectedScript;
            tdata.SelfHealing = shStatus;
            m_dtoRequest.SelfhealStatus = shStatus;

            m_dtoRequest.Submit = false;

            m_dtoResponse.Tdata_2_TdataWithState(tdata);

            DTOResponse temp = new DTOResponse(m_dtoResponse);
            temp.setTdataWithState(GetClone(m_dtoResponse.GetDataWithState()));
            DataSender.getInstance().EnqueueForSubmit(temp, m_dtoRequest.TaskID);
        }

        /// <summary>
        /// Deep copy by an XML serialization round trip in memory; only members that XmlSerializer
        /// handles survive the copy.
        /// </summary>
        private static T_DataWithState[] GetClone(T_DataWithState[] cloneThis)
        {
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(T_DataWithState[]));

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            xs.Serialize(ms, cloneThis);
            ms.Flush();
            // Rewinds the stream so Deserialize reads from the start rather than from the end just
            // written.
            ms.Position = 0;

            return (T_DataWithState[])xs.Deserialize(ms);
        }
    }
}
