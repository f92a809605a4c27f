/*
 * Passes two boolean switches and an integer Result to ExecuteDebug. There are no required inputs,
 * so CacheMetadata only calls the base.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class ForceWindowsUpdate : ScriptActivity
  {
    public ForceWindowsUpdate()
    {
      this.DisplayName = "Force Windows Update";
      // Bool literals convert implicitly to InArgument<bool>, so AllowReboot starts false and
      // AutoAcceptEULA starts true unless the designer changes them.
      this.AllowReboot = false;
      this.AutoAcceptEULA = true;
    }

    public InArgument<bool> AllowReboot { get; set; }
    public InArgument<bool> AutoAcceptEULA { get; set; }
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      // Booleans use the overload without an _ItemProp string and get no linked object.
      dicScriptVariables.Add(new ScriptArgument("AllowReboot", typeof(bool), this.AllowReboot.Get(context), this.AllowReboot.Direction.ToString(), true));

      dicScriptVariables.Add(new ScriptArgument("AutoAcceptEULA", typeof(bool), this.AutoAcceptEULA.Get(context), this.AutoAcceptEULA.Direction.ToString(), true));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
