using System;

namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl
{
   /// <summary>
   /// State of a script process; the values from Completed on are final.
   /// </summary>
   public enum ScriptingProcessStatus
   {
      NotStarted,
      Running,
      Completed,
      Terminated,
      Failed,
      Expired
   }
}
