using System;
using System.Collections;
using System.Collections.Generic;
using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Base of every remote execution and management task. The agent loads the task class as a
    /// module and calls Execute(DTORequest); each call runs on a new instance of the class, so
    /// tasks running side by side keep their own task id, credentials and results. A task parses
    /// its parameters, launches, and adds one activity result per target through
    /// CreateActivityResultData; GenerateTaskResult turns them into the result the agent submits.
    /// </summary>
    public abstract class RemoteExecutionBase : NBaseModule
    {
        #region Parameter keys and limits

        public const string RESULTS_OUTPUT_LIMIT_SIZE = "ResultsOutputLimitSize";
        public const string RESULTS_OUTPUT_FILE_UNCOMPRESSEDLIMIT_SIZE = "ResultsOutputFileUncompressedLimitSize";
        /// <summary>
        /// Time a task may run, in seconds, at most MAX_TIMEOUT (one day).
        /// </summary>
        public const string KEY_TIMEOUT = "Timeout";
        public const int MAX_TIMEOUT = 24 * 3600;

        /// <summary>
        /// The server's task description, as the agent's DTORequestBuilder stores it.
        /// </summary>
        public const string KEY_REMOTE_EXECUTION_TASK = "RemoteExecutionTask";

        #endregion

        #region Members

        protected int m_taskID;
        protected string m_userName;
        protected string m_password;
        protected string m_domain;
        protected string m_domain_and_user;
        protected List<RemoteExecutionTarget> m_Target2List = new List<RemoteExecutionTarget>();

        private readonly List<T_ActivityResult> m_activityResults = new List<T_ActivityResult>();
        private readonly AgentLog m_baseLogger;

        #endregion

        protected RemoteExecutionBase()
        {
            m_baseLogger = new AgentLog(LogManager.GetLogger(typeof(RemoteExecutionBase)));
        }

        public int TaskID
        {
            get { return m_taskID; }
        }

        /// <summary>
        /// When true the activity message carries the output cut to ResultsOutputLimitSize
        /// characters, and the output is zipped for the result.
        /// </summary>
        public bool SubmitLimitedAndZipedOutput { get; set; }

        #region Entry points

        /// <summary>
        /// Runs the task on a new instance of this class. Invalid parameters end the task with a
        /// Failed result that carries the error of the parameter check.
        /// </summary>
        public override DTOResponse Execute(DTORequest request)
        {
            RemoteExecutionBase task = (RemoteExecutionBase)Activator.CreateInstance(GetType());
            T_RemoteExecutionTaskResult result;
            try
            {
                result = task.Execute(request.getTaskParameter());
            }
            catch (GenericException e)
            {
                if (m_baseLogger.IsErrorEnabled)
                {
                    m_baseLogger.ErrorFormat("Remote task {0} was not run: {1}", request.TaskID, e.Message);
                }
                result = task.GenerateFailedTaskResult(request.TaskID, e.Message);
            }
            return new DTOResponse(new T_RemoteExecutionTaskResult[] { result }, request.TaskID);
        }

        public abstract T_RemoteExecutionTaskResult Execute(Hashtable taskParameter);

        protected abstract void Launch();

        protected abstract void DoBeforeLaunch();

        protected abstract void DoAfterLaunch();

        #endregion

        #region Parameters

        /// <summary>
        /// The task id, the account (AgentProbeAccountUserName as "domain\user" or "user", and
        /// AgentProbeAccountPassword) and the targets: the devices of the server's task, or the
        /// task's TargetURI when it names none.
        /// </summary>
        protected virtual void ParseParameter(Hashtable taskParameter)
        {
            ParseParameter(taskParameter, Keys.TASK_ID, ref m_taskID);
            if (m_taskID <= 0)
            {
                throw new InvalidParameterException("The task has no valid " + Keys.TASK_ID + ".");
            }

            string user = null;
            ParseParameter(taskParameter, Keys.taskUserName, ref user);
            ParseParameter(taskParameter, Keys.taskPassword, ref m_password);
            if (!string.IsNullOrEmpty(user))
            {
                m_domain_and_user = user;
                int separator = user.IndexOf('\\');
                if (separator >= 0)
                {
                    m_domain = user.Substring(0, separator);
                    m_userName = user.Substring(separator + 1);
                }
                else
                {
                    m_domain = string.Empty;
                    m_userName = user;
                }
            }

            m_Target2List.Clear();
            T_RemoteExecutionTask2 task = taskParameter[KEY_REMOTE_EXECUTION_TASK] as T_RemoteExecutionTask2;
            if (task != null && task.Targets != null)
            {
                foreach (T_TargetConfig target in task.Targets)
                {
                    if (target != null && !string.IsNullOrEmpty(target.DeviceURI))
                    {
                        m_Target2List.Add(NewTarget(target.DeviceURI));
                    }
                }
            }
            if (m_Target2List.Count == 0)
            {
                string uri = taskParameter[Keys.TARGET_URI] as string;
                m_Target2List.Add(NewTarget(string.IsNullOrEmpty(uri) ? RemoteExecutionTaskKeys.IP_127_0_0_1 : uri));
            }
        }

        private RemoteExecutionTarget NewTarget(string uri)
        {
            RemoteExecutionTarget target = new RemoteExecutionTarget(uri);
            if (!string.IsNullOrEmpty(m_userName))
            {
                target.TaskAccounts.Add(new TaskAccount(m_domain, m_userName, m_password));
            }
            return target;
        }

        /// <summary>
        /// The value of the key, when the task has it; otherwise value keeps what it holds.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref string value)
        {
            object parameter = taskParameter[key];
            if (parameter != null)
            {
                value = parameter.ToString();
            }
        }

        /// <summary>
        /// The whole number under the key, when the task has it; a value that is no number is an
        /// invalid parameter.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref int value)
        {
            object parameter = taskParameter[key];
            if (parameter == null || parameter.ToString().Trim().Length == 0)
            {
                return;
            }
            int parsed;
            if (!int.TryParse(parameter.ToString().Trim(), out parsed))
            {
                throw new InvalidParameterException("Invalid task parameter: " + key + "=" + parameter);
            }
            value = parsed;
        }

        #endregion

        #region Credentials

        /// <summary>
        /// Logs the first account of the target on; providedCredsFailed tells the task when there
        /// is no account or the log on fails.
        /// </summary>
        protected void ValidateCredentials(RemoteExecutionTarget target)
        {
            if (target.TaskAccounts.Count == 0 || string.IsNullOrEmpty(target.TaskAccounts[0].UserName))
            {
                target.providedCredsFailed = true;
                return;
            }
            TaskAccount account = target.TaskAccounts[0];
            target.providedCredsFailed = !new Impersonator(account.Domain, account.UserName, account.Password).IsValidUser();
            if (target.providedCredsFailed && m_baseLogger.IsWarnEnabled)
            {
                m_baseLogger.WarnFormat("Task {0}: the account {1} could not log on at {2}.", m_taskID, account.UserName, target.URI);
            }
        }

        #endregion

        #region Results

        /// <summary>
        /// Adds the activity result of one target: status, return code, start and finish time, and
        /// the description followed by the task output.
        /// </summary>
        protected void CreateActivityResultData(RemoteExecutionTaskInfo executionTaskInfo)
        {
            lock (m_activityResults)
            {
                m_activityResults.Add(ToActivityResult(executionTaskInfo));
            }
        }

        /// <summary>
        /// Sends the state of a task that is still running to the server right away; the final
        /// result follows from GenerateTaskResult.
        /// </summary>
        protected void SubmitInProgresssRemoteExecutionTaskResult(RemoteExecutionTaskInfo executionTaskInfo)
        {
            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult();
            result.RemoteExecutionTaskID = m_taskID;
            result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS;
            result.StatusMessage = executionTaskInfo.getDescription();
            result.DeviceResults = new T_ActivityResult[] { ToActivityResult(executionTaskInfo) };
            DataSender.getInstance().EnqueueForSubmit(new DTOResponse(new T_RemoteExecutionTaskResult[] { result }, m_taskID), m_taskID);
        }

        /// <summary>
        /// The task result with every activity result added: Failed when one target failed,
        /// In-Progress when one is still running, Completed otherwise; a task that added none is
        /// Failed.
        /// </summary>
        protected T_RemoteExecutionTaskResult GenerateTaskResult()
        {
            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult();
            result.RemoteExecutionTaskID = m_taskID;
            lock (m_activityResults)
            {
                result.DeviceResults = m_activityResults.ToArray();
            }

            if (result.DeviceResults.Length == 0)
            {
                result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED;
                result.StatusMessage = "The task produced no result.";
                return result;
            }

            result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED;
            foreach (T_ActivityResult activity in result.DeviceResults)
            {
                if (activity.Status == RemoteExecutionTaskKeys.T_ACTIVITY_FAILED)
                {
                    result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED;
                    break;
                }
                if (activity.Status == RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS)
                {
                    result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS;
                }
            }
            result.StatusMessage = result.DeviceResults[result.DeviceResults.Length - 1].Message;
            return result;
        }

        /// <summary>
        /// A Failed result for a task that did not run, with one Failed activity per target known.
        /// </summary>
        private T_RemoteExecutionTaskResult GenerateFailedTaskResult(int taskID, string message)
        {
            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult();
            result.RemoteExecutionTaskID = taskID;
            result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED;
            result.StatusMessage = message;
            List<T_ActivityResult> activities = new List<T_ActivityResult>();
            foreach (RemoteExecutionTarget target in m_Target2List)
            {
                T_ActivityResult3 activity = new T_ActivityResult3();
                activity.DeviceURI = target.URI;
                activity.Status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
                activity.Message = message;
                activity.return_code = Keys.EXECUTION_FAILED;
                activities.Add(activity);
            }
            result.DeviceResults = activities.ToArray();
            return result;
        }

        private T_ActivityResult3 ToActivityResult(RemoteExecutionTaskInfo executionTaskInfo)
        {
            T_ActivityResult3 activity = new T_ActivityResult3();
            activity.DeviceURI = executionTaskInfo.getTargetIP();
            activity.Status = executionTaskInfo.getStatusString();
            activity.start_time = executionTaskInfo.getStartTime();
            activity.finish_time = executionTaskInfo.getFinishTime();
            if (executionTaskInfo.getReturnCode() != int.MinValue)
            {
                activity.return_code = executionTaskInfo.getReturnCode();
            }

            string message = executionTaskInfo.getDescription() ?? string.Empty;
            if (SubmitLimitedAndZipedOutput || executionTaskInfo.getOutputFileInfo() != null)
            {
                string output = executionTaskInfo.getLimitedOutput();
                message = message.Length == 0 ? output : message + Environment.NewLine + output;
            }
            activity.Message = message;
            return activity;
        }

        #endregion
    }
}
