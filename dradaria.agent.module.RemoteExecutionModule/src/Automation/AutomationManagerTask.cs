/*
 * Runs an automation policy on the agent itself and reports its outcome as remote execution
 * activity results. Execute parses the task hashtable, which includes decoding the Base64
 * parameters, validating the timeout and reading the credential mode. Launch then picks
 * credentials for the single target and hands off to ExecuteAutomationPolicy, which checks
 * prerequisites, starts the policy through the AutomationManager singleton and persists a task
 * record. MonitorAutomationTaskExecution polls the policy every five seconds and submits at most
 * one in-progress result while it runs, then a single success, failure or timeout result with the
 * policy log attached as output. The persisted record is deleted when monitoring ends or when the
 * start fails.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using log4net;

using dradaria.agent.framework.exception;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.Reboot;
using AutomationManager;

namespace dradaria.agent.module.RemoteExecutionModule.Automation
{
    /// <summary>
    /// This class is to support the Automation Manager Task.
    /// </summary>
    public class AutomationManagerTask : RemoteExecutionBase
    {
        /// <summary>
        /// Timeout in seconds as read from the task. ParseParameter rejects values of zero or below
        /// or above MAX_TIMEOUT, and MonitorAutomationTaskExecution multiplies it by 1000 to get
        /// its millisecond limit.
        /// </summary>
        private int m_timeOut;

        private string m_taskDomainAndUserName = "";

        /// <summary>
        /// Copied from the single target in Launch, passed to setTargetIP in every result and
        /// stored as DeviceURI in the persisted record.
        /// </summary>
        private string m_targetURI = "";

        /// <summary>
        /// Decoded UTF-8 policy parameters, passed on as AMExecutionParameters.Parameters. They
        /// stay empty when the Base64 value is missing or fails to decode.
        /// </summary>
        private string m_automationManagerTaskParameters = "";
        /// <summary>
        /// Hashtable key holding the Base64-encoded policy parameters.
        /// </summary>
        private string KEY_AUTOMATIONMANAGERTASKPARAMETERS = "AutomationManagerTaskParameters";

        /// <summary>
        /// Policy identifier read from the hashtable; it is sent as PolicyID and persisted as
        /// AutomationManagerTaskID.
        /// </summary>
        private string m_automationManagerTaskID = "";
        private string KEY_AUTOMATIONMANAGERTASKID = "RepositoryItemUUID";

        /// <summary>
        /// Hashtable key that selects the credential mode; only the exact string "LocalSystem"
        /// switches to Local System.
        /// </summary>
        private string KEY_USECUSTOM_CREDENTIALS = "useCustomCredentials";

        /// <summary>
        /// Milliseconds. Half of it, 5000, is both the sleep between polls and the amount the
        /// monitor adds to its elapsed counter on each pass.
        /// </summary>
        private int AUTOMATION_TASK_WAIT_TIME = 10000;
        /// <summary>
        /// Set in Launch when the provided account is rejected. It is persisted as a string and
        /// selects the success description in the monitor.
        /// </summary>
        private bool m_providedCredsFailed; // This flag will tell us if provided credentials failed
        /// <summary>
        /// Set by ParseParameter from KEY_USECUSTOM_CREDENTIALS. When true, Launch skips
        /// ValidateCredentials and leaves the account fields untouched.
        /// </summary>
        private bool m_useLocalSystemCredentials; //if true LocalSystemUsername is used

        /// <summary>
        /// Copied into every RemoteExecutionTaskInfo this task builds and persisted as a string in
        /// the task record.
        /// </summary>
        private int m_resultsOutputLimitSize;

        /// <summary>
        /// Copied into every RemoteExecutionTaskInfo this task builds and persisted as a string in
        /// the task record.
        /// </summary>
        private int m_resultsOutputFileUncompressedLimitSize;

        /// <summary>
        /// Captured at construction, so it is the start time of every result this task submits, and
        /// its Ticks value is the start time of the persisted record.
        /// </summary>
        private DateTime automationManagerTaskStartTime;
        private AgentLog automationMngLogger;

        /// <summary>
        /// Initialize the instance of AutomationManagerTask.
        /// </summary>
        public AutomationManagerTask()
        {
        	automationMngLogger = new AgentLog(LogManager.GetLogger(typeof(AutomationManagerTask)), null, null);
            automationManagerTaskStartTime = DateTime.Now;
        }
        
        /// <summary>
        /// Reads the task hashtable into the fields after the base class has parsed its own keys,
        /// and must run before Launch, as Execute does. The parameter-decode and credential-mode
        /// steps log their exceptions and continue with defaults. An out-of-range timeout throws
        /// InvalidParameterException, which leaves this method.
        /// </summary>
        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            try
            {
                string automationManagerTaskParametersAsBase64 = string.Empty;
                ParseParameter(taskParameter, KEY_AUTOMATIONMANAGERTASKPARAMETERS,
                               ref automationManagerTaskParametersAsBase64);
                automationMngLogger.InfoFormat("automationManagerTaskParametersAsBase64=" +
                                                automationManagerTaskParametersAsBase64);


                // An empty or missing value skips decoding and leaves
                // m_automationManagerTaskParameters as "", which is then passed to the policy
                // unchanged.
                if (!string.IsNullOrEmpty(automationManagerTaskParametersAsBase64))
                {
                    //Base64 decode the parameters
                    m_automationManagerTaskParameters =
                        Utility.Base64DecodeUTF8(automationManagerTaskParametersAsBase64);
                }
                else if (automationMngLogger.IsInfoEnabled)
                {
                    automationMngLogger.InfoFormat(" *** AutomationManagerTaskParameters parameter was not provided for taskID: {0} ", m_taskID);
                }
            }
            catch (Exception e)
            {
                // A decode failure is logged at Info level only; parsing continues and the policy
                // later runs with empty parameters.
                if (automationMngLogger.IsInfoEnabled)
                {
                    automationMngLogger.InfoFormat(" *** Parameter decode failed for reason:{0} for taskID: {1}, this maybe because no params were set", e.Message, m_taskID);
                }
            }

            // Unlike the block above, the following lookups are not wrapped in a try, so any
            // exception they raise leaves ParseParameter.
            ParseParameter(taskParameter, KEY_AUTOMATIONMANAGERTASKID, ref m_automationManagerTaskID);

            ParseParameter(taskParameter, RESULTS_OUTPUT_LIMIT_SIZE, ref m_resultsOutputLimitSize);

            ParseParameter(taskParameter, RESULTS_OUTPUT_FILE_UNCOMPRESSEDLIMIT_SIZE,
                           ref m_resultsOutputFileUncompressedLimitSize);

            ParseParameter(taskParameter, KEY_TIMEOUT, ref m_timeOut);

            // Valid timeouts are 1 to MAX_TIMEOUT seconds inclusive. For example, a value of 0
            // fails here and the logged message is the localized text followed by ": 0".
            if (m_timeOut <= 0 || m_timeOut > MAX_TIMEOUT)
            {
                string error = NLocalMsg.Get_Exception_String(
                    "AG_CPP_REMO_030", 2) + ": " +
                               m_timeOut.ToString();
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.Error(error);
                }
                // No try surrounds this throw here or around the ParseParameter call in Execute,
                // so the task stops before Launch runs.
                throw new InvalidParameterException(error);
            }

            //Retrieve the useCustomCredentials parameter
            try
            {
                // Starts as "true", which is not "LocalSystem", so the custom-credential path is
                // kept unless the lookup replaces it with that exact string.
                string useCustomCredentialsValue = "true";

                ParseParameter(taskParameter, KEY_USECUSTOM_CREDENTIALS, ref useCustomCredentialsValue);
                if (automationMngLogger.IsInfoEnabled)
                {
                    automationMngLogger.InfoFormat(" *** Parameter key:{0} Value:{1} ", KEY_USECUSTOM_CREDENTIALS, useCustomCredentialsValue);
                }

                // The comparison is ordinal and case-sensitive, so "localsystem" or "true" both
                // leave m_useLocalSystemCredentials false.
                if (useCustomCredentialsValue == "LocalSystem")
                {
                    m_useLocalSystemCredentials = true;
                }
            }
            catch (Exception e)
            {
                // Retrieval errors are only logged and leave m_useLocalSystemCredentials false, so
                // Launch still validates the provided credentials.
                if (automationMngLogger.IsInfoEnabled)
                {
                    automationMngLogger.InfoFormat(" *** Parameter retrieval failed for reason:{0} for taskID: {1}", e.Message, m_taskID);
                }
            }

        }
        
        #region Platform specific Method

        /// <summary>
        /// This will launch the Automation Manager Policy
        /// For Windows
        /// </summary>
        protected override void Launch()
        {
            // Runs the policy only when exactly one target is listed and the agent is not DORMANT;
            // an empty list runs nothing and logs nothing. Any exception, including one from
            // ExecuteAutomationPolicy, is logged here and not rethrown, so Execute still reaches
            // DoAfterLaunch and GenerateTaskResult.
            try
            {
                foreach (RemoteExecutionTarget target in m_Target2List)
                {
                    //For Automation there is only one target (the agent)
                    if (m_Target2List.Count == 1)
                    {
                        // A DORMANT agent skips execution without submitting any activity result;
                        // only this log line records it.
                        if (StatusMachine.Instance.Status == AgentStatus.DORMANT)
                        {
                            if (automationMngLogger.IsErrorEnabled)
                            {
                                automationMngLogger.ErrorFormat(" *** WARN Automation Manger task was not executed because agent was in state: {0}", StatusMachine.Instance.Status);
                            }
                        }
                        else
                        {
                            m_targetURI = target.URI;

                            // After ValidateCredentials(target), the outcome is read from
                            // target.providedCredsFailed. On success, the first entry of
                            // TaskAccounts supplies the user name, password and domain.
                            if (!m_useLocalSystemCredentials)
                            {
                                //Do credential validation
                                ValidateCredentials(target);


                                //Check if task provided credentials failed
                                //If failed execute as Local System
                                if (target.providedCredsFailed == false)
                                {
                                    m_userName = target.TaskAccounts[0].UserName;
                                    m_password = target.TaskAccounts[0].Password;
                                    m_domain = target.TaskAccounts[0].Domain;

                                    //We dont support @ in base64 but the api can still use domain in the form domain\username
                                    if (!string.IsNullOrEmpty(m_domain))
                                    {
                                        // For example, domain "CORP" and user "svc" give
                                        // "CORP\svc" for results and the record, while the
                                        // Credentials object built later receives domain and user
                                        // separately.
                                        m_taskDomainAndUserName = m_domain + "\\" + m_userName;
                                    }
                                    else
                                    {
                                        m_taskDomainAndUserName = m_userName;
                                    }

                                    if (automationMngLogger.IsInfoEnabled)
                                    {
                                        automationMngLogger.InfoFormat("Credentials Received={0}", m_taskDomainAndUserName);
                                    }
                                }
                                else
                                {
                                    // Nulling m_userName makes ExecuteAutomationPolicy attach no
                                    // Credentials, so the policy runs as Local System. The flag
                                    // later switches the success description to the
                                    // AG_ERR_REMO_047 text.
                                    m_providedCredsFailed = true;
                                    m_userName = null; //Local System is the fallback here
                                    if (automationMngLogger.IsInfoEnabled)
                                    {
                                        automationMngLogger.InfoFormat("Credentials were invalid");
                                    }
                                }
                            }
                            else
                            {
                                if (automationMngLogger.IsInfoEnabled)
                                {
                                    automationMngLogger.InfoFormat("Using LocalSystem Credentials.");
                                }
                            }

                            // Reached for custom credentials, for the fallback after rejection and
                            // for Local System mode alike.
                            ExecuteAutomationPolicy();
                        }
                    }
                    else //should be impossible 
                    {
                        // Reached on every iteration when the list holds more than one target, so
                        // the error is logged Count times and no policy runs.
                        if (automationMngLogger.IsErrorEnabled)
                        {
                            automationMngLogger.ErrorFormat(" *** ERROR m_Target2List tad targets {0} where it should have had only a single target. This is because Automation Policies are only allowed to run on the Agent.", m_Target2List.Count);
                        }
                    }
               }
            }
            catch (Exception exception)
            {
                // Failures are logged only; no activity result is submitted from here.
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.ErrorFormat(" *** ERROR: Failed to launch Automation Manager Task: {0}",
                                         exception.Message);
                }
            }
        }

        /// <summary>
        /// Checks prerequisites, starts the policy and hands its instance ID to the monitor. The
        /// reboot check returns first, and prerequisite failures submit a failed result before any
        /// record exists. A record is written after Execute returns and before monitoring; the
        /// unexpected-failure branch and the monitor's finally block both remove it by m_taskID.
        /// </summary>
        private void ExecuteAutomationPolicy()
        {
            // When a .NET 4 reboot is pending, IsNet4StalledDueToReboot has already submitted the
            // failed result, so returning is all that remains.
            if (IsNet4StalledDueToReboot())
                return;

            bool isNetInstalled = false;
            bool isError = false;
            string myMsg = null;
            // Return code for prerequisite failures; it stays 1 unless the PowerShell check below
            // sets it to 20.
            int myReturnCode = 1;

            if (!AutomationPolicyUtil.IsPowerShelllInstalled(automationMngLogger))
            {
                isError = true;
                myMsg = "AG_ERR_REMO_050";
                myReturnCode = 20;

                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.Error(
                        " *** PowerShell is not installed. Automation Manager Task will not be executed.");
                }
                
            }

            //Important double check here
            //the Execute Method does not like it if .NET 4.0 is not installed
            if (!AutomationPolicyUtil.IsDotNet4Installed(ref isNetInstalled) ||
                (isNetInstalled == false)) 
            {
                // This branch does not reset myReturnCode. If PowerShell is also missing, the
                // result carries the .NET message with return code 20; if only .NET is missing,
                // the return code is 1.
                isError = true;
                myMsg = "AG_ERR_REMO_058";
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.Error(
                        " *** .NET Framework 4 is not installed. Automation Manager Task will not be executed.");
                }
            }

            // Both checks run before this point, so both errors can appear in the log, but the
            // single failed result uses the last message chosen.
            if (isError)
            {
                RemoteExecutionTaskInfo executionTaskInfo = new RemoteExecutionTaskInfo(automationMngLogger, TaskID, true);
                executionTaskInfo.setStartTime(automationManagerTaskStartTime);
                executionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                executionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                executionTaskInfo.setTargetIP(m_targetURI);
                executionTaskInfo.setUserName(m_taskDomainAndUserName);
                executionTaskInfo.setTaskId(m_taskID);
                executionTaskInfo.setFinishTime(DateTime.Now);
                executionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                executionTaskInfo.setDescription(NLocalMsg.Get_Exception_String(myMsg));
                executionTaskInfo.setReturnCode(myReturnCode);
                executionTaskInfo.setStatusCode(1u);
                CreateActivityResultData(executionTaskInfo);
                return;
            }


            //##############################################################
            //Is the policy already running (in case of an agent shutdown occured in mid execution.)
            //##############################################################
            ArrayList automationManagerTasks =
                ManagementTaskMaintenanceConfig.Instance.GetAutomationManagerTaskRecords(automationMngLogger);

            // Removes at most one earlier record with the same remote execution ID, since the loop
            // breaks after the first match, before a record for this run is added below.
            foreach (ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo taskStatusInfo in automationManagerTasks)
            {
                if (taskStatusInfo.RemoteExecutionID == m_taskID)
                {
                    if (automationMngLogger.IsInfoEnabled)
                    {
                        automationMngLogger.InfoFormat("  *** NOTE: Task for ID: {0} / PolicyInstanceID {1} was present in the persistence list.", m_taskID, taskStatusInfo.AutomationManagerTaskInstanceID);
                    }
                    // Not removing this may cause odd behaviour like things submitted twice plus is not needed.
                    ManagementTaskMaintenanceConfig.Instance.DeleteAutomationManagerTaskRecord(m_taskID, automationMngLogger);
                    break;
                }
            }
            //##############################################################
            //##############################################################

            AutomationManager.AutomationManagerExecutionResult execResult;
            // create execution parameter
            AMExecutionParameters executionParameters = new AMExecutionParameters();
            // The decoded parameters and the policy ID go to Execute unchanged; an empty parameter
            // string is passed as is.
            executionParameters.Parameters = m_automationManagerTaskParameters;
            executionParameters.PolicyID = m_automationManagerTaskID;
            
            //add credential in case it is executed in local user account
            if (!string.IsNullOrEmpty(m_userName))
            {
                // Credentials are attached only when m_userName is non-empty. When the fallback in
                // Launch nulled it, or it was never set, the policy runs without them, as the else
                // branch logs.
                automationMngLogger.InfoFormat("Using credentials for user: {0}", m_userName);
                executionParameters.Credential = new Credentials(m_domain, m_userName, m_password);
            }
            else
            {
                automationMngLogger.InfoFormat("No credentials available using local system");
            }

            // Exceptions from Execute are not caught in this method; they reach the handler in
            // Launch before any record is persisted.
            execResult = AutomationManager.AutomationManager.Instance.Execute(executionParameters);

            ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo taskInfo = new ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo();

            taskInfo.AutomationManagerTaskID = m_automationManagerTaskID;
            // The instance ID is read before IsSuccess is checked, so a failed start still
            // persists whatever ID the result returns.
            taskInfo.AutomationManagerTaskInstanceID = execResult.GetPolicyInstanceID();
            taskInfo.RemoteExecutionID = m_taskID;
            taskInfo.StartTime = automationManagerTaskStartTime.Ticks;
            taskInfo.Timeout = m_timeOut;
            taskInfo.UserName = m_taskDomainAndUserName;
            taskInfo.DeviceURI = m_targetURI;
            taskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize.ToString();
            taskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize.ToString();
            // Flags and limits are stored as strings in the record.
            taskInfo.ProvidedCredsFailed = m_providedCredsFailed.ToString();

            // Add AMTask to persistent file
            // This is an important because we are starting the Automation Policy
            // If our service stops it will interrupt the running policy
            // Thus we need to know to send the final result
            ManagementTaskMaintenanceConfig.Instance.AddAutomationManagerTaskRecord(taskInfo, automationMngLogger);


            string automationManagmentPolicyInstanceID = string.Empty;
            bool unexpectedFailure = false;

            // Monitoring needs both IsSuccess and a non-empty instance ID; if either is missing,
            // unexpectedFailure is set.
            if (execResult.IsSuccess())
            {

                    //Get the policyInstanceID
                    automationManagmentPolicyInstanceID = execResult.GetPolicyInstanceID();
                
                // Monitoring blocks this thread until the policy finishes, times out or the agent
                // turns DORMANT.
                if (!string.IsNullOrEmpty(automationManagmentPolicyInstanceID))
                {
                    //Monitor the progress of the Automation Policy
                    //If it takes to long we will terminate it and send the
                    //Activity result.
                    MonitorAutomationTaskExecution(automationManagmentPolicyInstanceID);                    
                }
                else
                {
                    unexpectedFailure = true;
                }
            }
            else
            {
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.Error("Most likely the Initialization failed. ErrorCode=" +
                                              execResult.ReturnCode());
                }
                unexpectedFailure = true;
            }
            
            // The description is mapped from the execution's own return code, while the submitted
            // return and status codes are the generic EXECUTION_FAILED. No monitor runs on this
            // path, so the record added above is deleted here.
            if (unexpectedFailure)
            {
                RemoteExecutionTaskInfo executionTaskInfo = new RemoteExecutionTaskInfo(automationMngLogger,
                                                                                         TaskID, true);
                executionTaskInfo.setStartTime(automationManagerTaskStartTime);
                executionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                executionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                executionTaskInfo.setTargetIP(m_targetURI);
                executionTaskInfo.setUserName(m_taskDomainAndUserName);
                executionTaskInfo.setTaskId(m_taskID);
                executionTaskInfo.setFinishTime(DateTime.Now);
                executionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                executionTaskInfo.setDescription(
                    AutomationManagerErrorMapping.Instance.GetErrorDescription(execResult.ReturnCode(),
                                                                               automationMngLogger));
                executionTaskInfo.setReturnCode(Keys.EXECUTION_FAILED);
                executionTaskInfo.setStatusCode(Convert.ToUInt32(Keys.EXECUTION_FAILED));
                CreateActivityResultData(executionTaskInfo);


                //Since the Automation Manager Policy Failed we remove
                //The taskInfo
                ManagementTaskMaintenanceConfig.Instance.DeleteAutomationManagerTaskRecord(m_taskID,
                                                                                            automationMngLogger);
            }
        }

        /// <summary>
        /// Determine if the Reboot Manager put us into DORMANT due to the fact as .NET 4.0 was installed
        /// and we are still awaiting a reboot. Attempting to execute is unsupported at this stage.
        ///
        /// If it is dormant use the Reboot Manager will persist the Automation Task so it can be resumed once the device is ACTIVE
        /// </summary>
        /// <returns>true if the Reboot Manager rejected our execution attempt because its awaiting a reboot</returns>
        private bool IsNet4StalledDueToReboot()
        {
            // A pending Dot4Update reboot makes this method submit a failed result with
            // description AG_ERR_REMO_054 and return and status codes of 1, then return true so
            // the caller stops. Without a pending reboot nothing is sent.
            if (RebootManager.Instance.IsRebootPending(RebootDataType.Dot4Update))
            {
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.Error(
                        " *** Net4.0 is installed but awaiting reboot. Automation Manager Task will not be executed.");
                }
                RemoteExecutionTaskInfo executionTaskInfo = new RemoteExecutionTaskInfo(automationMngLogger,
                                                                                         TaskID, true);
                executionTaskInfo.setStartTime(automationManagerTaskStartTime);
                executionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                executionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                executionTaskInfo.setTargetIP(m_targetURI);
                executionTaskInfo.setUserName(m_taskDomainAndUserName);
                executionTaskInfo.setTaskId(m_taskID);
                executionTaskInfo.setFinishTime(DateTime.Now);
                executionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                executionTaskInfo.setDescription(
                    NLocalMsg.Get_Exception_String("AG_ERR_REMO_054"));
                executionTaskInfo.setReturnCode(1);
                executionTaskInfo.setStatusCode(1u);
                CreateActivityResultData(executionTaskInfo);
                return true;
            }
            return false;//we are not stalled
        }


        /// <summary>
        /// Polls the policy until it stops running, the timeout passes or the agent turns DORMANT,
        /// reusing one RemoteExecutionTaskInfo for the in-progress and final results. Each pass
        /// adds 5000 ms to a counter before checking it. With m_timeOut 60 the limit is 60000, so
        /// the thirteenth pass reaches 65000 and triggers Stop after twelve five-second sleeps. The
        /// counter tracks sleeps, not time spent inside the calls.
        /// </summary>
        private void MonitorAutomationTaskExecution(string policyInstanceID)
        {
            int timePassedInMilliseconds = 0;

            int maxtimeoutMilliseconds = m_timeOut * 1000;

            // IsPolicyRunning overwrites this through its out parameter on the first pass, before
            // it is read.
            DateTime executionStartTimeInGVA = DateTime.Now;
            
            bool running = false;
            bool inProgessResultHasBeenSent = false;

            // Cleared once the policy reports a start time. After that, IsPolicyRunning is not
            // called again: policyRunningResult, running and the start time keep their last
            // values, and every later pass calls GetStatus instead.
            bool canCallIsPolicyRunningMethod = true;

            AutomationManager.AutomationManagerResult policyRunningResult = null;

            bool isError = false;

            try
            {

                // Holds the fields shared by all results; each stage overwrites the status string,
                // description and codes on this one object.
                RemoteExecutionTaskInfo executionTaskInfo = new RemoteExecutionTaskInfo(automationMngLogger, TaskID,
                                                                                         true);

                executionTaskInfo.setStartTime(automationManagerTaskStartTime);
                executionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                executionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                executionTaskInfo.setTargetIP(m_targetURI);
                executionTaskInfo.setUserName(m_taskDomainAndUserName);
                executionTaskInfo.setTaskId(m_taskID);

                // If the agent becomes DORMANT, the loop ends without a final result, and the
                // finally block below still deletes the persisted record.
                while (StatusMachine.Instance.Status != AgentStatus.DORMANT)
                {
                    timePassedInMilliseconds += AUTOMATION_TASK_WAIT_TIME/2;

                    if (canCallIsPolicyRunningMethod)
                    {

                        policyRunningResult = AutomationManager.AutomationManager.Instance.IsPolicyRunning(policyInstanceID, out executionStartTimeInGVA, out running);

                    }


                    automationMngLogger.InfoFormat("[PolicyID:{0}]IsPolicyRunning result: executionStartTimeInGVA: {1}, returnCode: {2}",
                                    policyInstanceID, executionStartTimeInGVA, policyRunningResult.ReturnCode());

                    // A successful call with return code 0 and a real start time leads to a
                    // GetStatus check. Return code 7 is treated as finished, and a failed call is
                    // treated as finished with an error. Any other successful return code leaves
                    // running as IsPolicyRunning reported it.
                    if (policyRunningResult.IsSuccess())
                    {
                        if (policyRunningResult.ReturnCode() == 0)
                        {
                            // A start time equal to DateTime.MinValue converted to UTC counts as
                            // no start time yet, so running keeps its reported value and polling
                            // continues.
                            if (executionStartTimeInGVA !=
                                DateTime.MinValue.ToUniversalTime())
                            {
                                canCallIsPolicyRunningMethod = false;

                                //Get the status.
                                //Sometimes using IsPolicyRunning will result in the execution being reported as having finished
                                //Even though it has not.
                                AutomationManager.AutomationManagerStatusResult automationManagerStatusResult = AutomationManager.AutomationManager.Instance.GetStatus(policyInstanceID);

                                // Done and a failed GetStatus both end the loop on this pass; only
                                // the failure also marks an error.
                                if (automationManagerStatusResult.GetStatus() ==
                                    AutomationManager.AutomationManagerStatusResult
                                        .AutomationManagerJobStatus.Done
                                    || !automationManagerStatusResult.IsSuccess())
                                {
                                    running = false;

                                    if (!automationManagerStatusResult.IsSuccess())
                                    {
                                        isError = true;
                                    }
                                }
                                if (automationMngLogger.IsInfoEnabled)
                                {
                                    automationMngLogger.InfoFormat(
                                        "AutomationManagerStatusResult:{0} for task:{1}",
                                        automationManagerStatusResult.GetStatus(), policyInstanceID);
                                }
                            }
                        }
                        else if (policyRunningResult.ReturnCode() == 7)
                        {
                            //For this return code IsPolicyRunning keeps returning true, so make running = false to return the result.
                            running = false;
                        }
                    }
                    else  //policyRunningResult fail
                    {
                        automationMngLogger.InfoFormat(
                            "AutomationManagerStatusResult:Failed");
                        running = false;
                        isError = true;
                    }

                    // Sent at most once, on the first pass that sees the policy running. It sets
                    // the return code on the shared task info to SUCCESSFUL_EXECUTION.
                    if (running && !inProgessResultHasBeenSent)
                    {
                        if (automationMngLogger.IsInfoEnabled)
                        {
                            automationMngLogger.InfoFormat(
                                "Automation Manager Task is still running. Submitting In-Progress result.");
                        }
                        executionTaskInfo.setStatusString(
                            RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS);
                        executionTaskInfo.setDescription(
                            NLocalMsg.Get_Exception_String("AG_ERR_REMO_040"));
                        executionTaskInfo.setReturnCode(Keys.SUCCESSFUL_EXECUTION);

                        SubmitInProgresssRemoteExecutionTaskResult(
                            executionTaskInfo);
                        inProgessResultHasBeenSent = true;
                    }

                    //Finished results get sent once. This loop exited once that is sent.
                    if (!running)
                    {
                        if (automationMngLogger.IsInfoEnabled)
                        {
                            automationMngLogger.Info(
                                "Automation Manager Task has finished executing. Submitting final result.");

                        }
                        // The policy log is attached as output when it can be fetched, and the
                        // finish time is set either way. Without a log, the outcome rests on the
                        // flags gathered from the API calls.
                        if (!GetGridVisionExecutionResultFile(executionTaskInfo, policyInstanceID))
                        {
                            if (automationMngLogger.IsInfoEnabled)
                            {
                                                    automationMngLogger.Info("Automation Manager GV ResultFile was null using API result.");
                            }
                        }
                        else
                        {
                            // A non-zero return code on the task info after the log is attached
                            // turns an otherwise successful finish into a failure.
                            if (executionTaskInfo.getReturnCode() != 0)
                            {
                                if (automationMngLogger.IsInfoEnabled)
                                {
                                    automationMngLogger.Info("Automation Manager GV ResultFile had a non zero exitcode.");
                                }
                                isError = true;
                            }
                        }

                        // The description is looked up from the current return code before that
                        // code is replaced by EXECUTION_FAILED, so the order of these calls
                        // matters.
                        if (isError)
                        {
                            executionTaskInfo.setStatusString(
                                RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                            executionTaskInfo.setDescription(AutomationManagerErrorMapping.Instance.GetErrorDescription(executionTaskInfo.getReturnCode(), automationMngLogger));
                            executionTaskInfo.setReturnCode(Keys.EXECUTION_FAILED);
                            executionTaskInfo.setStatusCode(
                                Convert.ToUInt32(Keys.EXECUTION_FAILED));
                        }
                        else
                        {
                            executionTaskInfo.setStatusString(
                                RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS);
                            
                            // The Local System fallback after rejected credentials still counts as
                            // success, but it gets the AG_ERR_REMO_047 description instead of
                            // AG_ERR_REMO_033.
                            if (m_providedCredsFailed == true)
                            {
                                executionTaskInfo.setDescription(
                                NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"));
                            }
                            else
                            {
                               executionTaskInfo.setDescription(
                               NLocalMsg.Get_Exception_String("AG_ERR_REMO_033"));
                            }

                            executionTaskInfo.setReturnCode(
                                Keys.SUCCESSFUL_EXECUTION);
                        }

                        // The final result is submitted once, and break leaves the loop.
                        CreateActivityResultData(
                            executionTaskInfo);

                        break;
                    }
                    else
                    {
                        // Only checked while the policy is still running, so a policy that
                        // finishes on the pass where the limit is crossed gets its real result.
                        if (timePassedInMilliseconds > maxtimeoutMilliseconds) //Timed out ... we need to send an activity result here and halt this whole thing
                        {
                            if (automationMngLogger.IsInfoEnabled)
                            {
                                automationMngLogger.Info("Automation Manager Task has timed out. Will attempt to Stop.");
                            }

                            //Attempt to stop the Automation Policy Execution.
                            try
                            {
                                // Stop failures, whether returned or thrown, are only logged; the
                                // timeout result below is submitted regardless.
                                AutomationManager.AutomationManagerExecutionResult automationManagerExecutionResult = AutomationManager.AutomationManager.Instance.Stop(policyInstanceID);

                                if (!automationManagerExecutionResult.IsSuccess())
                                {
                                    if (automationMngLogger.IsWarnEnabled)
                                    {
                                        automationMngLogger.WarnFormat("Failed to stop execution of the Automation Task");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                if (automationMngLogger.IsWarnEnabled)
                                {
                                    automationMngLogger.WarnFormat(" *** WARN: Failed to stop execution of the Automation Task" +                                
                                e.Message);
                                }
                            }

                            executionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                            executionTaskInfo.setDescription(NLocalMsg.Get_Exception_String("AG_ERR_REMO_041"));
                            executionTaskInfo.setReturnCode(Keys.EXECUTION_FAILED);
                            executionTaskInfo.setStatusCode(Convert.ToUInt32(Keys.EXECUTION_FAILED));                            

                            CreateActivityResultData(executionTaskInfo);

                            break;
                        }
                        if (automationMngLogger.IsInfoEnabled)
                        {
                            automationMngLogger.Info("Sleeping for some time .... (RCID: " + m_taskID + ")");
                        }
                        // Waits 5000 ms between passes.
                        Thread.Sleep(AUTOMATION_TASK_WAIT_TIME / 2);
                    }
                }//end loop

                if (automationMngLogger.IsInfoEnabled)
                {
                    automationMngLogger.InfoFormat("After MonitorAutomationTaskExecution loop done.");
                }

            }
            catch (Exception ex)
            {
                // Exceptions inside the loop, including those from AutomationManager calls or
                // result submission, are logged and not rethrown, so the caller returns normally.
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.ErrorFormat("MonitorAutomationTaskExecution threw exception. Exception:"+ex.Message);
                }

            }
            finally
            {
                // Runs on every exit from the loop, whether normal finish, timeout, DORMANT or
                // exception, so the record for m_taskID is removed whichever way monitoring ends.
                ManagementTaskMaintenanceConfig.Instance.DeleteAutomationManagerTaskRecord(m_taskID, automationMngLogger);
            }
        }


        /// <summary>
        /// Fetches the policy log for the instance and attaches it as the output file, returning
        /// true only when GetLog reports success. The finish time is stamped first, so the final
        /// result carries it whether or not a log is found.
        /// </summary>
        private bool GetGridVisionExecutionResultFile(
            RemoteExecutionTaskInfo remoteExecutionTaskInfo, string policyInstanceID)
        {

            FileInfo outputFile;
            AutomationManager.AutomationManagerLogResult automationManagerLogResult = null;

            remoteExecutionTaskInfo.setFinishTime(DateTime.Now);

            //Get the log from GV
            automationManagerLogResult = AutomationManager.AutomationManager.Instance.GetLog(policyInstanceID);

            if (automationManagerLogResult.IsSuccess())
            {
                outputFile = automationManagerLogResult.GetLog();

                automationMngLogger.DebugFormat(
                    "Retrieved the GV Results file:{0}", outputFile.FullName);

                remoteExecutionTaskInfo.setAutomationManagerTaskOutputFile(outputFile);

                return true;
            }
            else
            {
                // A failed fetch logs the result's exception and returns false, leaving the caller
                // with its API-derived outcome.
                automationMngLogger.InfoFormat("Unable to get GV Results file from AutomationManager due to error:" + automationManagerLogResult.getException());
                return false;
            }


        }
        #endregion

        /// <summary>
        /// The entry point when execute the task.
        /// </summary>
        /// <param name="taskParameter">Parameter of task.</param>
        /// <returns>A value is T_RemoteExecutionTaskResult.</returns>
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            // Runs ParseParameter, then DoBeforeLaunch and Launch inside a try, DoAfterLaunch in
            // finally, and then GenerateTaskResult. ParseParameter sits outside the try, so an
            // invalid timeout propagates to the caller and none of the later steps run.
            if (automationMngLogger.IsInfoEnabled)
            {
                automationMngLogger.Info("  ***** STARTING to execute Automation Manager Task. ***** ");
            }

            ParseParameter(taskParameter);

            try
            {
                // Launch catches its own exceptions, so this handler mainly sees failures from
                // DoBeforeLaunch.
                DoBeforeLaunch();
                Launch();
            }
            catch (Exception e)
            {
                if (automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.ErrorFormat("Failed to Launch Automation Manager Task: {0}", e.Message);
                }

            }
            finally
            {
                DoAfterLaunch();
            }

            if (automationMngLogger.IsInfoEnabled)
            {
                automationMngLogger.Info("  ***** FINISHED executing Automation Manager Task.  ***** ");
            }

            // Runs only after Launch has finished, so every activity result this task submits is
            // already sent when GenerateTaskResult builds the return value.
            return GenerateTaskResult();
        }

        /// <summary>
        /// Both hooks are empty here, so the before and after steps in Execute do nothing for this
        /// task.
        /// </summary>
        protected override void DoBeforeLaunch()
        {
        }

        protected override void DoAfterLaunch()
        {
        }

    }
}
