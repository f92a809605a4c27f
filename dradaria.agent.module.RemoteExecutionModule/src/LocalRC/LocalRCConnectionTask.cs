/*
 * The remote control task for one target. Execute parses the task's keys into fields, takes this
 * agent's configured session code when the task brought none, launches the program through
 * NTRRemoteControl and records one activity result from its exit code. SubmitTunnelProperties is a
 * separate path that hands a tunnel target and the task id to UIMessageExchange and records
 * success at once. Both paths build their result record through NewTaskInfo, from the first target
 * the base parsed.
 */
using System;
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using dradaria.agent.module.tunnel_common.io;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud.Session;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    /// <summary>
    /// The remote control task (type "remotecontrol", run at once by the agent): downloads the
    /// remote control program when needed, asks the logged on user when the task says so, and
    /// launches the program with the session code; the result tells the session and the program's
    /// process, or why it did not start.
    /// </summary>
    public class LocalRCConnectionTask : RemoteExecutionBase
    {
        public const string KEY_SESSION_CODE = "SessionCode";
        public const string KEY_NTR_URL = "NTRUrl";
        public const string KEY_USER_PERMISSION_TEXT = "UserPermissionText";
        public const string KEY_USER_PERMISSION_TIMEOUT = "UserPermissionTimeout";
        public const string KEY_ASK_USER_PERMISSION = "AskUserPermission";
        public const string KEY_ALLOW_RC_AFTER_WARNING_TIMEOUT = "AllowRCAfterWarningTimeout";

        /// <summary>
        /// Starts empty so DoBeforeLaunch can tell that the task brought no session code;
        /// ParseParameter overwrites it only when the key is present.
        /// </summary>
        private string sessionCode = string.Empty;
        /// <summary>
        /// These stay null when the task lacks the key, and they are passed to NTRRemoteControl as
        /// raw strings without being parsed here.
        /// </summary>
        private string ntrUrl;
        private string userPermissionText;
        private string userPermissionTimeout;
        private string askUserPermission;
        private string allowRCAfterWarningTimeout;
        /// <summary>
        /// Set when the instance is created. The base Execute(DTORequest) creates a new instance
        /// for each run, so this is the start time of that run, and every result record of the run
        /// shares it.
        /// </summary>
        private DateTime startTime = DateTime.Now;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, KEY_SESSION_CODE, ref sessionCode);
            ParseParameter(taskParameter, KEY_NTR_URL, ref ntrUrl);
            ParseParameter(taskParameter, KEY_USER_PERMISSION_TEXT, ref userPermissionText);
            ParseParameter(taskParameter, KEY_USER_PERMISSION_TIMEOUT, ref userPermissionTimeout);
            ParseParameter(taskParameter, KEY_ASK_USER_PERMISSION, ref askUserPermission);
            ParseParameter(taskParameter, KEY_ALLOW_RC_AFTER_WARNING_TIMEOUT, ref allowRCAfterWarningTimeout);
        }

        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            // ParseParameter runs outside the try, so a parameter error leaves before
            // DoBeforeLaunch and skips DoAfterLaunch. Once inside the try, DoAfterLaunch logs even
            // when Launch throws.
            ParseParameter(taskParameter);
            try
            {
                DoBeforeLaunch();
                Launch();
            }
            finally
            {
                DoAfterLaunch();
            }
            // With the single result that Launch adds, the task is Failed when that result failed
            // and Completed otherwise, and that result's message becomes the task's status
            // message.
            return GenerateTaskResult();
        }

        /// <summary>
        /// The run of the remote-control connection tasks: hands the task's id and its target (the
        /// task's device and "port") to the tunnel, which starts once the UI's answer for this task
        /// arrives (push message 7).
        /// </summary>
        protected T_RemoteExecutionTaskResult SubmitTunnelProperties(Hashtable taskParameter)
        {
            ParseParameter(taskParameter);
            // Stays 0 when the key is missing, so a missing, zero or negative port is rejected in
            // the same way. A value that is not a whole number is rejected inside ParseParameter.
            int port = 0;
            ParseParameter(taskParameter, Keys.PORT, ref port);
            if (port <= 0)
            {
                throw new InvalidParameterException("The task has no valid " + Keys.PORT + ".");
            }
            RemoteExecutionTaskInfo info = NewTaskInfo();
            // RemoteControlType is the runtime class name, so a subclass that calls this sends its
            // own name, not LocalRCConnectionTask.
            UIMessageExchange.tunnelPropertiesSubmit(new TunnelProperties { RemoteControlTaskId = m_taskID.ToString(),
                TargetHost = info.getTargetIP(), TargetPort = port, RemoteControlType = GetType().Name });
            // Success is recorded as soon as the properties are handed on; the tunnel's own
            // outcome is not part of this result.
            info.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS);
            info.setReturnCode(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE);
            info.setDescription(string.Format("Tunnel to {0}:{1} handed on; it starts when the remote control session of task {2} answers.", info.getTargetIP(), port, m_taskID));
            info.setFinishTime(DateTime.Now);
            CreateActivityResultData(info);
            return GenerateTaskResult();
        }

        /// <summary>
        /// The session code of the task, else the one configured for this agent.
        /// </summary>
        protected override void DoBeforeLaunch()
        {
            // When the configured code is also empty, Launch records a Failed result instead of
            // starting the program.
            if (string.IsNullOrEmpty(sessionCode))
            {
                sessionCode = new NTRGetSessionCode(Logger).GetSessionCode();
            }
        }

        protected override void Launch()
        {
            RemoteExecutionTaskInfo info = NewTaskInfo();
            if (string.IsNullOrEmpty(sessionCode))
            {
                info.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                info.setReturnCode(Keys.EXECUTION_FAILED);
                info.setDescription("No remote control session code is known for this task.");
            }
            else
            {
                NTRRemoteControl remoteControl = new NTRRemoteControl(sessionCode, ntrUrl, userPermissionText, userPermissionTimeout,
                    askUserPermission, allowRCAfterWarningTimeout, m_taskID.ToString(), m_domain_and_user, Logger);
                NTRProcessStatus status = remoteControl.Run();
                // The program's exit code becomes the return code unchanged. Exit code 0 reports
                // the session and the process id; any other code reports the program's output as
                // the description.
                info.setReturnCode(status.ExitCode);
                if (status.ExitCode == 0)
                {
                    info.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS);
                    info.setDescription(string.Format("Remote control session {0} started (process {1}).", sessionCode, status.ProcessID));
                }
                else
                {
                    info.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                    info.setDescription(status.Output);
                }
            }
            info.setFinishTime(DateTime.Now);
            CreateActivityResultData(info);
        }

        /// <summary>
        /// The result record of the task's (first) target.
        /// </summary>
        private RemoteExecutionTaskInfo NewTaskInfo()
        {
            RemoteExecutionTaskInfo info = new RemoteExecutionTaskInfo(Logger);
            info.setTaskId(m_taskID);
            // The base ParseParameter always leaves at least one target, falling back to the
            // task's TargetURI or the local address, so index 0 exists once the parameters are
            // parsed.
            info.setTargetIP(m_Target2List[0].URI);
            info.setUserName(m_domain_and_user);
            info.setStartTime(startTime);
            return info;
        }

        protected override void DoAfterLaunch()
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Remote control task {0} done.", m_taskID);
            }
        }
    }
}
