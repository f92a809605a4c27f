/*
 * Takes one required Computer input and declares a VolumeList collection output. Both go to
 * ExecuteDebug together with an integer Result. The input brings its linked _Item object under the
 * "Computer" key.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class GetVolumeList : ScriptActivity
  {
    public GetVolumeList()
    {
      this.DisplayName = "Get Volume List";
    }

    public InArgument<string> Computer { get; set; } 
    public string Computer_DisplayArg { get; set; }
    public InArgument<object> Computer_Item { get; set; }
    public string Computer_ItemProp { get; set; }
    /// <summary>
    /// Declared as IEnumerable&lt;object&gt; both here and in its ScriptArgument.
    /// </summary>
    public OutArgument<IEnumerable<object>> VolumeList { get; set; } 
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      dicScriptVariables.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
      AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

      // Outputs are added after the inputs; Result is last.
      dicScriptVariables.Add(new ScriptArgument("VolumeList", typeof(IEnumerable<object>), context, VolumeList));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
