/*
 * Declares one collection output and passes it, with an integer Result, to ExecuteDebug. There are
 * no inputs and no validation.
 */
using System;
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class PhysicalMemory : ScriptActivity
  {
    public PhysicalMemory()
    {
      this.DisplayName = "Physical Memory Information";
    }

    public OutArgument<IEnumerable<object>> PhysicalMemoryInfo { get; set; } 
    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      // Built from the context and the OutArgument, like Result below.
      dicScriptVariables.Add(new ScriptArgument("PhysicalMemoryInfo", typeof(IEnumerable<object>), context, PhysicalMemoryInfo));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
