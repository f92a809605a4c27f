/*
 * A WsusCommand that applies the server configuration and then reschedules itself. It counts as a
 * success only when ApplyServerConfig returns exactly "Success". The next run is set 5 minutes
 * ahead after a failure and 24 hours ahead after a success.
 */
using System;
using dradaria.agent.framework;

namespace WSUSManager
{
    class WSUSServerConfigCommand : WsusCommand
    {
        public override int CompareTo(WsusCommand cmd)
        {
            // Another WSUSServerConfigCommand gives 1, which makes EnqueueCommand drop the queued
            // one, so no more than one of these stays queued. Any other command type gives 0, and
            // that command is kept.
            if (!(cmd is WSUSServerConfigCommand))
                return 0;
            else
                return 1;
        }
        


        public WSUSServerConfigCommand(dradaria.agent.framework.serverproxy.T_Config config,int timeout) : base(config, "ServerConfiguration",timeout)
        {
        }

        protected override bool Execute(out string errorMessage)
        {
            // Any string other than "Success" is both the failure result and the message reported
            // for this run.
            errorMessage = WSUSServerConfigApply.Instance.ApplyServerConfig();
            if (errorMessage != "Success")
                return false;
            else
                return true;
        }

        protected override void OnExecutionEnd()
        {
            if (!m_Success)
            {
                m_TimeToExecute = DateTime.Now.AddMinutes(5);
            }
            else
            {
                m_TimeToExecute = DateTime.Now.AddHours(24) ;
            }
            // Resubmit to execute task according to specified time
            WsusCommandsManager.Instance.SubmitCommand(this);
        }


    }
}
