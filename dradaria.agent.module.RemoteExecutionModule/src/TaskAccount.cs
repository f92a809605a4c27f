using System;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// An account of a remote task: the user name without its domain, the domain (empty for a
    /// local account) and the password.
    /// </summary>
    public class TaskAccount
    {
        public string UserName;
        public string Domain;
        public string Password;

        public TaskAccount(string domain, string userName, string password)
        {
            this.Domain = domain;
            this.UserName = userName;
            this.Password = password;
        }
    }
}
