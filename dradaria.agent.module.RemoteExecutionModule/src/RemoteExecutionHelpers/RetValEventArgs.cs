using System;

namespace dradaria.agent.module.RemoteExecutionModule.RemoteExecutionHelpers
{
    /// <summary>
    /// Answer of the logged on user to a question: RetValue 1 allowed, 0 refused, 2 no answer in
    /// time; LogginUser is the user asked.
    /// </summary>
    public class RetValEventArgs : EventArgs
    {
        public int RetValue;
        public string LogginUser;

        public RetValEventArgs(int retValue, string logginUser)
        {
            RetValue = retValue;
            LogginUser = logginUser;
        }
    }
}
