/*
 * Runs one self-healing action for a monitoring task and records the outcome in the task's request
 * and response. The action is either restarting a Windows service, locally or on the target over
 * an ADMIN$ connection, or running a script. LaunchHealing stores the request and response in
 * fields, resets the retry-count window when it has expired, and calls SHPostRetry, which chooses
 * between a fresh remediation and a post-remediation retry. A fresh remediation first queues an
 * InProgress status through SH_TaskSubmit, then runs ServiceRestart or ExecuteScript and writes
 * the final T_SelfHealStatus back. The other methods read the fields that LaunchHealing sets, so
 * it has to run first.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework.Selfhealing
{
    public class Remediate
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Remediate)));

        /// <summary>
        /// Set by LaunchHealing and read by the other methods; the request object is changed in
        /// place as retry counters, status and scan interval are updated.
        /// </summary>
        private DTORequest m_dtoRequest;
        private DTOResponse m_dtoResponse;
        private string TaskID;
        /// <summary>
        /// Taken from the TARGET_URI task parameter; ServiceRestart checks it against the local
        /// host and otherwise uses it as the remote machine name.
        /// </summary>
        private string TargetIP;

        #region Constructor
        public Remediate()
        { }
        #endregion

        /// <summary>
        /// Always returns true; the outcome is reported only through changes to the request and
        /// response objects, which the caller still holds.
        /// </summary>
        public bool LaunchHealing(DTORequest dtoRequest, DTOResponse dtoResponse)
        {
            m_dtoRequest = dtoRequest;
            m_dtoResponse = dtoResponse;

            this.TaskID = m_dtoRequest.TaskID.ToString();
            this.TargetIP = (string)m_dtoRequest.getTaskParameter()[Keys.TARGET_URI];

            // SHCurrentCount counts remediations within a window that opens at SHBatchStartTm.
            // Once SHMaxCountInterval seconds have passed, the count and start are cleared so the
            // next remediation opens a new window; e.g. with an interval of 300, a window opened
            // 400 s ago resets, while one opened 200 s ago keeps its count.
            if (dtoRequest.SHBatchStartTm != null)
            {
                if ((DateTime.Now.Subtract((DateTime)m_dtoRequest.SHBatchStartTm)).TotalSeconds >= m_dtoRequest.SHMaxCountInterval)
                {
                    m_dtoRequest.SHCurrentCount = 0;
                    m_dtoRequest.SHBatchStartTm = null;
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, SHCurrentCount is set to Zero.", TaskID);
                }
            }

            SHPostRetry();
            dtoResponse = m_dtoResponse;
            dtoRequest = m_dtoRequest;
            return true;
        }

        /// <summary>
        /// With no post retries yet and no remediation in progress, it performs a remediation.
        /// Otherwise, while PostRetryCount is below MaxPostRetries, it only schedules another scan.
        /// When neither holds it changes nothing. Once RemediationInProgress is true, later calls
        /// take the second branch.
        /// </summary>
        private void SHPostRetry()
        {
            if (m_dtoRequest.PostRetryCount < 1 && m_dtoRequest.RemediationInProgress == false)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0} inside SHPostRetry()- Execute_script/Restart_service ", this.TaskID);
                m_dtoRequest.RemediationInProgress = true;
                // Queued before the count is updated below, so the InProgress status carries the
                // previous SHCurrentCount while the final status carries the new one.
                SH_TaskSubmit(m_dtoRequest.SHType);

                String ErrorMsg = "";

                // The first remediation after a reset opens a new window with count 1; inside an
                // open window the count grows, e.g. 2 becomes 3.
                if (m_dtoRequest.SHBatchStartTm == null)
                {
                    m_dtoRequest.SHBatchStartTm = DateTime.Now;
                    m_dtoRequest.SHCurrentCount = 1;
                }
                else
                {
                    m_dtoRequest.SHCurrentCount++;
                }

                // Assumes the response holds at least one data-with-state entry; only the first
                // one receives the status.
                T_DataWithState[] tdws = m_dtoResponse.GetDataWithState();
                T_DataWithState tdw = tdws[0];

                T_SelfHealStatus SH = new T_SelfHealStatus();
                
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0}, inside SHPostRetry()- SHType = {1}", this.TaskID, m_dtoRequest.SHType);

                // An SHType other than these two leaves SelfHealStatus and SelfHealTypeDetail
                // unset, but type and count are still recorded below.
                switch (m_dtoRequest.SHType)
                {
                    case "restartservice":
                        // ServiceRestart returns true even when dependent services failed;
                        // ErrorMsg is then non-empty and the status becomes SuccessWithErrors.
                        if (ServiceRestart(m_dtoRequest.SHServiceName, m_dtoRequest.PauseAfterSH, TaskID.ToString(), out ErrorMsg))
                        {
                            if (string.IsNullOrEmpty(ErrorMsg))
                                SH.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                            else
                            {
                                SH.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                SH.Message = ErrorMsg;
                            }
                        }
                        else
                        {
                            SH.SelfHealStatus = RemediationKeys.SH_FAILED;
                            SH.Message = ErrorMsg;
                        }
                        SH.SelfHealTypeDetail = m_dtoRequest.SHServiceName;
                        break;

                    case "runscript":
                        if (ExecuteScript(out ErrorMsg))
                        {
                            SH.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                            if (!string.IsNullOrEmpty(ErrorMsg))
                            {
                                SH.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                SH.Message = ErrorMsg;
                            }
                            else
                                SH.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                        }
                        else
                        {
                            SH.SelfHealStatus = RemediationKeys.SH_FAILED;
                            SH.Message = ErrorMsg;
                        }
                        SH.SelfHealTypeDetail = m_dtoRequest.SHSelectedScript;
                        break;
                }
                SH.NumberOfRetries = m_dtoRequest.SHCurrentCount;
                SH.SelfHealType = m_dtoRequest.SHType;
                tdw.SelfHealing = SH;

                m_dtoRequest.SelfhealStatus = SH;
                m_dtoRequest.Submit = false;

                // Writes the updated entry back into the response so the caller sees the final
                // status; the InProgress copy queued earlier is a separate clone.
                m_dtoResponse.Tdata_2_TdataWithState(tdw);
                
                // A service restart schedules the next scan after an interval of 1, while a script
                // waits PauseAfterSH * 60; e.g. PauseAfterSH 2 gives 120.
                if (m_dtoRequest.SHType != "runscript")
                {
                    m_dtoRequest.setScanInterval(1);        // AEM-4231: run the monitor after a short delay to keep in sync
                }
                else
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0}, Set the scan interval(PauseAfterSH) to {1}", TaskID, m_dtoRequest.PauseAfterSH * 60);
                    m_dtoRequest.setScanInterval(m_dtoRequest.PauseAfterSH * 60);
                }
            }
            else if (m_dtoRequest.PostRetryCount < m_dtoRequest.MaxPostRetries)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0}, inside SHPostRetry()- Post retry", this.TaskID);
                m_dtoRequest.PostRetryCount++;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0}, Post re-try count = {1}", TaskID, m_dtoRequest.PostRetryCount);
                m_dtoRequest.setScanInterval(m_dtoRequest.PostRetryInterval);
                m_dtoRequest.Submit = false;
            }
        }

        /// <summary>
        /// Restarts ServiceName and its dependent services, using TargetIP from LaunchHealing to
        /// pick a local or remote controller. Returns false only when the self-restart check trips,
        /// the main service fails to start, or setup throws. Stop failures and dependent start
        /// failures only add text to ErrorMsg. TimoutMinutes bounds each single wait, not the whole
        /// restart.
        /// </summary>
        public bool ServiceRestart(string ServiceName, double TimoutMinutes, string TaskID, out string ErrorMsg)
        {
            if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} started.",TaskID, ServiceName);

            // For the current deploy type, refuses any service name that contains that type's own
            // service name; the error text says that service cannot restart itself.
            if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.agent)
            {
                if (ServiceName.Contains("Windows Software Probe Service"))
                {
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} skipped. Probe service cannot be restarted by itself", TaskID, ServiceName);
                    ErrorMsg = "Probe service cannot be restarted by itself";
                    return false;
                }
            }
            else
            {
                if (ServiceName.Contains("Windows Agent Service"))
                {
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} skipped. Agent service cannot be restarted by itself", TaskID, ServiceName);
                    ErrorMsg = "Agent service cannot be restarted by itself";
                    return false;
                }
            }

            WNetConnection m_wnetConnection = null;
            ErrorMsg = "";
            String errMsg = "";
            bool bSuccess = true;
            ServiceController service = null;

            try
            {
                // For a remote target, a connection to the target's ADMIN$ share is opened with
                // the agent credentials before the remote ServiceController is created; the
                // finally block disconnects it.
                if (!Utility.IsLocalHost(TargetIP))
                {
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, Selfhealing : Service restart for REMOTE machine.", TaskID);
                    string ServAcctUName = CredentialsConfig.Instance.AgentUserName;
                    string ServAcctPwd = CredentialsConfig.Instance.AgentPassword;
                    m_wnetConnection = new WNetConnection(ServAcctUName, ServAcctPwd, @"\\" + TargetIP + @"\ADMIN$");
                    m_wnetConnection.Connect();
                    service = new ServiceController(ServiceName, TargetIP);
                }
                else
                {
                    service = new ServiceController(ServiceName);
                }
                

                // Values below one minute fall back to three; e.g. 0.5 gives a 180 s timeout per
                // wait and 5 gives 300 s.
                if (TimoutMinutes < 1)
                    TimoutMinutes = 3;

                TimeSpan timeout = TimeSpan.FromSeconds(TimoutMinutes * 60);
                // The dependent list is read once, before anything is stopped, and the same list
                // is used to start them again after the main service.
                ServiceController[] DependentServices = service.DependentServices;      // AEM-3970: check to see if this service has any dependent services
                foreach (ServiceController dependentservice in DependentServices)       // if so, bounce them too
                {
                    try
                    {
                            if (dependentservice.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                dependentservice.Stop();
                                dependentservice.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            }
                    }
                    catch (Exception e)
                    {
                            // Errors are joined with commas after a leading space, e.g. " Failed
                            // to stop the dependent service: A, Failed to stop the service: B".
                            if (string.IsNullOrEmpty(ErrorMsg))
                                ErrorMsg = ErrorMsg + " Failed to stop the dependent service: " + dependentservice.DisplayName;
                            else
                                ErrorMsg = ErrorMsg + ", Failed to stop the dependent service: " + dependentservice.DisplayName;
                    }
                }
                
                try
                {

                        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        }
                }
                catch (Exception e)
                {
                        if (string.IsNullOrEmpty(ErrorMsg))
                        ErrorMsg = ErrorMsg + " Failed to stop the service: " + service.DisplayName;
                        else
                        ErrorMsg = ErrorMsg + ", Failed to stop the service: " + service.DisplayName;
                }
               
                try
                {
                        // Tests for not Running rather than Stopped, so the start is attempted
                        // whenever the service isn't running; a failure here is the one step that
                        // makes the result false.
                        if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        }
                }
                catch (Exception e)
                {
                        // errMsg records the main start failure for the dependent loop below.
                        errMsg = "failed";
                        bSuccess = false;
                        ErrorMsg = ErrorMsg + " Failed to start the service: " + service.DisplayName;
                }
                
                // Starting the main service leaves its dependents stopped, so each one is started
                // again. A failure here only adds to ErrorMsg, because bSuccess is already false
                // if the main start failed.
                foreach (ServiceController dependentservice in DependentServices)
                {
                            
                    try
                    {
                        if (dependentservice.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            dependentservice.Start();
                            dependentservice.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            
                        }
                    }
                    catch (Exception e)
                    {
                        if (errMsg == "failed")
                        {
                            bSuccess = false;
                        }
                        if (string.IsNullOrEmpty(ErrorMsg))
                            ErrorMsg = ErrorMsg + " Failed to start the dependent service: " + dependentservice.DisplayName;
                        else
                            ErrorMsg = ErrorMsg + ", Failed to start the dependent service: " + dependentservice.DisplayName;
                    }
                }
                if (string.IsNullOrEmpty(ErrorMsg))
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} completed.", TaskID, ServiceName);
                }
                else
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} completed with error(s): {2}.", TaskID, ServiceName, ErrorMsg);
                    }
                }
            }
            catch (Exception e)
            {
                // Anything thrown outside the per-step catches, such as the share connection or
                // controller access, ends the restart with false and the exception text appended.
                ErrorMsg = ErrorMsg + " Failed to stop the service: " + ServiceName + e.Message;
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskId : {0}, Selfhealing : ServiceRestart for service {1} falied with error {2}.", TaskID, ServiceName, e);
                bSuccess = false;
            }
            finally
            {
                if (m_wnetConnection != null)
                    m_wnetConnection.Disconnect();
            }

            return bSuccess;
        }

        /// <summary>
        /// Delegates to the ExecuteScript class with the selected script, target, command line and
        /// file digest from the request. An exception yields false with its message; otherwise the
        /// callee's success flag and ErrorMsg are passed through.
        /// </summary>
        public bool ExecuteScript(out string ErrorMsg)
        {
            bool Success = false;
            if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, Selfhealing : ExecuteScript for script {1} started.", TaskID, m_dtoRequest.SHSelectedScript);
            try
            {
                ExecuteScript executescript = new ExecuteScript(TaskID);
                Success = executescript.Execute(m_dtoRequest.SHSelectedScript, TargetIP, m_dtoRequest.SHCommandLine, m_dtoRequest.ScriptFileDigest, out ErrorMsg);
                if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, Selfhealing : Execute script {1} completed",TaskID, m_dtoRequest.SHSelectedScript);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskId : {0}, Selfhealing : Execute script {1} failed. Error(s) - {2}", TaskID, m_dtoRequest.SHSelectedScript, e.Message);
                ErrorMsg = e.Message;
            }
            return Success;
        }
        
        #region private methods

        //Submit's current task state for self healing
        private void SH_TaskSubmit(string SHType)
        {
            // Marks the first entry InProgress, mirrors that status into the request, then queues
            // a separate copy of the response for submission. The data-with-state array is
            // deep-cloned so that the final status SHPostRetry later writes into the same entry
            // doesn't change the queued copy.
            T_DataWithState[] tdws = m_dtoResponse.GetDataWithState();
            T_DataWithState tdw = tdws[0];
            T_SelfHealStatus SH = new T_SelfHealStatus();
            SH.SelfHealStatus = RemediationKeys.SH_INPROGRESS;
            SH.SelfHealType = SHType;
            SH.NumberOfRetries = m_dtoRequest.SHCurrentCount;
            // Any type other than restartservice is treated as a script for the detail text.
            SH.SelfHealTypeDetail = (m_dtoRequest.SHType == "restartservice" ? m_dtoRequest.SHServiceName : m_dtoRequest.SHSelectedScript);
            tdw.SelfHealing = SH;

            m_dtoRequest.SelfhealStatus = SH;
            m_dtoRequest.Submit = false;

            m_dtoResponse.Tdata_2_TdataWithState(tdw);
            DTOResponse newdto = new DTOResponse(m_dtoResponse);
            newdto.setTdataWithState(GetClone(m_dtoResponse.GetDataWithState()));
            DataSender.getInstance().EnqueueForSubmit(newdto, m_dtoRequest.TaskID);
        }
        #endregion

        #region Util methods

        /// <summary>
        /// Deep copy by XML round trip: only publicly readable and writable members survive, and
        /// every type involved has to be XML serializable or XmlSerializer throws.
        /// </summary>
        private static T_DataWithState[] GetClone(T_DataWithState[] cloneThis)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T_DataWithState[]));

            using (MemoryStream ms = new MemoryStream())
            {

                serializer.Serialize(ms, cloneThis);
                ms.Flush();
                // Rewinds the stream so Deserialize reads from the start of what was just written.
                ms.Position = 0;

                return (T_DataWithState[])serializer.Deserialize(ms);
            }
        }

        #endregion
    }
}
