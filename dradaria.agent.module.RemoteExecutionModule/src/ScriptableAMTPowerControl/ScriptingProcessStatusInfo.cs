using System;

namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl
{
   /// <summary>
   /// State of the script process of one device; exit code and duration are set once it ended.
   /// </summary>
   public class ScriptingProcessStatusInfo
   {
      public ScriptingProcessStatus ScriptingProcessStatus;
      public int ExitCode = -1;
      public TimeSpan Duration;
   }
}
