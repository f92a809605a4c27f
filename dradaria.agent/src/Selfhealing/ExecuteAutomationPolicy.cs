/*
 * Runs an automation policy through the AutomationManager singleton and blocks the calling thread
 * until the run ends, times out or the agent shuts down. The outcome comes back as a Boolean plus
 * an error message. Execute checks for PowerShell, launches the policy and, if the launch
 * succeeds, hands the returned policy instance ID to MonitorExecution. MonitorExecution polls
 * every 5 seconds for up to 2 hours, first with IsPolicyRunning and, while the policy runs, with
 * GetStatus. On the finished code, GetResultsFromGVExecutionLog reads the exit code from the
 * execution log XML to decide success.
 */
using System;
using System.Threading;
using AutomationManager;

namespace dradaria.agent.Selfhealing
{
    public class ExecuteAutomationPolicy
    {
        private static dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(typeof(ExecuteAutomationPolicy)));
    

        /// <summary>
        /// Returns true only when the policy was launched and MonitorExecution reports success.
        /// ErrorMsg starts as null and is set on each failure branch here; failures found later are
        /// set by the helpers. TaskID is used only for logging, and the policy itself is identified
        /// by the execution parameters.
        /// </summary>
        public Boolean Execute(String TaskID, AMExecutionParameters _AMExecutionParameters,out String ErrorMsg)
        {
            ErrorMsg = null;

            // Without PowerShell the policy is never launched, and the else branch reports it.
            if (AutomationPolicyUtil.IsPowerShelllInstalled(ExecuteAutomationPolicy.Logger))
            {
         

                //Execute Automation Policy
                if (ExecuteAutomationPolicy.Logger.IsDebugEnabled)
                {
                    ExecuteAutomationPolicy.Logger.DebugFormat("PolicyUUID:{0} ,TaskID: {1}, ExecuteAutomationPolicy Start...", _AMExecutionParameters.PolicyID, TaskID);
                }
                AutomationManagerExecutionResult result = AutomationManager.AutomationManager.Instance.Execute(_AMExecutionParameters);

                //ExecuteAutomationPolicy
                if (ExecuteAutomationPolicy.Logger.IsDebugEnabled)
                {
                    ExecuteAutomationPolicy.Logger.DebugFormat("ExecuteAutomationPolicy Launched.");
                }
              
                //Checking the result
                if (!result.IsSuccess())
                {
                    int returnCode = result.ReturnCode();
                    if (ExecuteAutomationPolicy.Logger.IsErrorEnabled)
                    {
                        ExecuteAutomationPolicy.Logger.ErrorFormat("TaskID: {0}, ExecuteAutomationPolicy Failed. Return Code: {1}", TaskID, returnCode);
                    }
                    // Return code 1 gets its own message; any other non-success code is reported
                    // by its number, so code 3 gives "Automation Manager returned return code
                    // of:3".
                    if (returnCode == 1)
                    {
                        if (ExecuteAutomationPolicy.Logger.IsErrorEnabled)
                        {
                            ExecuteAutomationPolicy.Logger.ErrorFormat("ReturnCode of one implies unable to retrieve the policy from the server.");
                        }
                        ErrorMsg ="Automation Manager was unable to retrieve the policy from the server.";
                    }
                    else
                    {
                        ErrorMsg = "Automation Manager returned return code of:" + returnCode;
                    }
                    return false;
                }
                // The launch result's policy instance ID, not TaskID, is what gets polled. Any
                // ErrorMsg the monitor sets flows back through the ref parameter into this
                // method's out parameter.
                return MonitorExecution(TaskID, result.GetPolicyInstanceID(), ref ErrorMsg);
              

            }
            else
            {
                if (ExecuteAutomationPolicy.Logger.IsErrorEnabled)
                {
                    ExecuteAutomationPolicy.Logger.ErrorFormat("TaskID: {0}, ExecuteAutomationPolicy Failed. Powershell not installed", TaskID);
                }
                ErrorMsg = "Powershell not installed";
                return false;
            }

        }
        /// <summary>
        /// Polls the launched instance until it finishes, fails or times out, choosing the path
        /// from the IsPolicyRunning return code. A failed API call returns false, 0 enters an inner
        /// GetStatus loop, 7 reads the results, and any other code waits as not yet started. Both
        /// loops also stop when the agent status becomes Shutdown; leaving the outer loop that way
        /// returns true with ErrorMsg unchanged.
        /// </summary>
        private Boolean MonitorExecution(String TaskID, String policyInstanceID,ref String ErrorMsg)
        {
            // startTime and stillQueued are overwritten by IsPolicyRunning's out parameters on
            // every poll, so their initial values are never read.
            DateTime startTime = DateTime.Now;
            bool stillQueued = false;

            //If the policy is still processing after 2 hours then time out
            DateTime quitTime = DateTime.Now.AddHours(2);

            // This is the pause between polls in both loops; at 5000 ms, the 2-hour limit allows
            // roughly 1440 polls.
            int delayMilliSecs = 5000;

            while (dradaria.agent.framework.rpc.StatusMachine.Instance.Status != dradaria.agent.framework.rpc.AgentStatus.Shutdown)
            {

                //Check if the job has finished.
                AutomationManagerResult isPolicyRunningResult = AutomationManager.AutomationManager.Instance.IsPolicyRunning(policyInstanceID, out startTime, out stillQueued);
                //Check if the API was succesfull
                if (!isPolicyRunningResult.IsSuccess())
                {
                    //API not successful
                    ErrorMsg = "Policy Failed to run. ErrorCode:" + isPolicyRunningResult.ReturnCode();
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("TaskID: {0}, ExecuteAutomationPolicy Failed. ErrorMessage: {1}", TaskID ,ErrorMsg);
                    }
                    return false;
                }
                else
                {
                    int returnCode = isPolicyRunningResult.ReturnCode();
                    //Still Running
                    if (returnCode == 0)
                    {
                        // Runs while IsPolicyRunning reports 0 and polls GetStatus until it
                        // returns Done. Breaking on Done falls through to the sleep below and back
                        // to the outer loop, where the next IsPolicyRunning call decides the
                        // outcome.
                        while (dradaria.agent.framework.rpc.StatusMachine.Instance.Status != dradaria.agent.framework.rpc.AgentStatus.Shutdown)
                        {
                            // until Policy Finished
                            AutomationManagerStatusResult statusResult = AutomationManager.AutomationManager.Instance.GetStatus(policyInstanceID); //Get the status
                            // status is read before the success check but used only after that
                            // check passes.
                            AutomationManagerStatusResult.AutomationManagerJobStatus status = statusResult.GetStatus();

                            if (!statusResult.IsSuccess())
                            {
                                //API not successful
                                ErrorMsg = "Policy Failed to run. ErrorCode:" + statusResult.ReturnCode();
                                if (Logger.IsErrorEnabled)
                                {
                                    Logger.ErrorFormat("TaskID: {0}, ExecuteAutomationPolicy GetStatus API Failed. ErrorMessage: {1}", TaskID, ErrorMsg);
                                }
                                return false;
                            }

                            // The same quitTime covers both loops, so the 2-hour limit counts from
                            // when monitoring began, not from when the policy started running.
                            if (DateTime.Now > quitTime)
                            {
                                if (Logger.IsInfoEnabled)
                                {
                                    Logger.InfoFormat("TaskID: {0},ExecuteAutomationPolicy: Policy is not finished after 2 hours.API StatusCode:{1}", TaskID, status);
                                }

                                ErrorMsg = "Policy Timed out. StatusCode:" + statusResult.GetStatus();
                                if (Logger.IsErrorEnabled)
                                {
                                    Logger.ErrorFormat("TaskID: {0}, ExecuteAutomationPolicy GetStatus API Failed. ErrorMessage: {1}", TaskID, ErrorMsg);
                                }
                                return false;
                            }

                            if (status == AutomationManagerStatusResult.AutomationManagerJobStatus.Done)
                            {
                                break;
                            }

                            if (Logger.IsInfoEnabled)
                            {
                                Logger.InfoFormat("TaskID: {0}, ExecuteAutomationPolicy:Status: API StatusCode:{1}", TaskID, status);
                            }
                            try
                            {
                                System.Threading.Thread.Sleep(delayMilliSecs);
                            }
                            catch (System.Exception ex)
                            {
                            }

                        }  // until Policy Finished
                    }  //if (returnCode == 0)

                    //Finished
                    else if (returnCode == 7)
                    {
                        // Code 7 is the only path that reads the execution log, and its result
                        // becomes the overall result.
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("TaskID: {0}, ExecuteAutomationPolicy: Policy finished.API returnCode:{1}", TaskID, returnCode);
                        }
                        //Results...
                        return GetResultsFromGVExecutionLog(policyInstanceID, ref ErrorMsg);
                    }
                    else
                    {
                        // Any code other than 0 or 7 waits here, subject to the same 2-hour limit.
                        if (DateTime.Now > quitTime)
                        {
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.InfoFormat("TaskID: {0},ExecuteAutomationPolicy: Policy is still queued after 2 hours.API ReturnCode:{1}", TaskID, returnCode);
                            }

                            ErrorMsg = "Policy Timed out. ErrorCode:" + returnCode;
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("TaskID: {0}, ExecuteAutomationPolicy GetStatus API Failed. ErrorMessage: {1}", TaskID, ErrorMsg);
                            }
                            return false;
                        }

                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("TaskID: {0}, ExecuteAutomationPolicy: Policy not started yet.API returnCode:{1}", TaskID, returnCode);
                        }

                    }

                    try
                    {
                        System.Threading.Thread.Sleep(delayMilliSecs);
                    }
                    catch (System.Exception ex)
                    {
                    }
                } //if (!isPolicyRunningResult.IsSuccess())
            } //while Service is running

            // Reached only when the agent status became Shutdown during polling; true is returned
            // without reading any result.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("TaskID: {0}, ExecuteAutomationPolicy completed.",TaskID);
            }
            return true;
        }

        /// <summary>
        /// Succeeds only when the log's ExitCode element, trimmed, is exactly "0". A non-zero code
        /// puts the code and the ErrorOutput text into ErrorMsg. A failed GetLog call, or any
        /// exception while loading or querying the XML, returns false without touching ErrorMsg;
        /// the exception message goes only to the info log.
        /// </summary>
        private Boolean GetResultsFromGVExecutionLog(String policyInstanceID, ref String ErrorMsg)
        {
            AutomationManagerLogResult logResult = AutomationManager.AutomationManager.Instance.GetLog(policyInstanceID); //Get the status
            //Check to see if we can retrieve the log or not
            if (logResult.IsSuccess())
            {
                try
                {
                    //returns the GV Policy Execution Log file: the policy failed when its exit code is not 0
                    System.Xml.XmlDocument log = new System.Xml.XmlDocument();
                    log.Load(logResult.GetLog().FullName);
                    // The XPath finds the first ExitCode element anywhere in the document. If
                    // there is none, the null result throws and the catch below handles it.
                    String exitCode = log.SelectSingleNode("//ExitCode").InnerText.Trim();
                    if (exitCode != "0")
                    {
                        ErrorMsg = "Policy failed. ExitCode:" + exitCode + " " + log.SelectSingleNode("//ErrorOutput").InnerText;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    //Failed to Get the Log Results from GVExecutionLog
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat("Failed to Retrieve the GV Results file:{0}", ex.Message);
                    }

                    return false;
                }

                return true;
            }

            return false;

        }
    }
}
