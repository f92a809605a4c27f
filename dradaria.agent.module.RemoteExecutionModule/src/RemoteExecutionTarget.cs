using System;
using System.Collections.Generic;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// One device a remote task runs on, with the accounts the task may use there; the first
    /// account is the one tried. providedCredsFailed is set by ValidateCredentials when that
    /// account does not log on.
    /// </summary>
    public class RemoteExecutionTarget
    {
        public string URI;
        public List<TaskAccount> TaskAccounts = new List<TaskAccount>();
        public bool providedCredsFailed;

        public RemoteExecutionTarget(string uri)
        {
            this.URI = uri;
        }
    }
}
