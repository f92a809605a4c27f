/*
 * Declares one collection output, TimeDifferences, and passes it with an integer Result to
 * ExecuteDebug. There are no inputs, and CacheMetadata adds nothing beyond the base call.
 */
using System.Activities;
using System.Activities.Validation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management.Automation;
using System.Net.NetworkInformation;

namespace PolicyExecutor
{
  public sealed class TimeDifferential : ScriptActivity
  {
    public OutArgument<IEnumerable<object>> TimeDifferences { get; set; }

    public TimeDifferential()
    {
      this.DisplayName = "Time Differential";
    }

    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();

      // Built from the context and the OutArgument; Result follows in the same form.
      dicScriptVariables.Add(new ScriptArgument("TimeDifferences", typeof(IEnumerable<object>), context, TimeDifferences));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub

  } // End Class

} // End Namespace
