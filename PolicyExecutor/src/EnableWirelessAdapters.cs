/*
 * Takes a single required Computer value and sends it, with an integer Result, to ExecuteDebug.
 * Its layout matches the USB variant; only the DisplayName differs.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class EnableWirelessAdapters : ScriptActivity
  {
    public EnableWirelessAdapters()
    {
      this.DisplayName = "Enable Wireless";
    }


    /// <summary>
    /// The four Computer members work as a group: the value, designer text for validation, a linked
    /// object and an item-property string.
    /// </summary>
    public InArgument<string> Computer { get; set; } 
    public string Computer_DisplayArg { get; set; }
    public InArgument<object> Computer_Item { get; set; }
    public string Computer_ItemProp { get; set; }
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      // The string value and its _ItemProp go into one entry, and the _Item object is linked
      // separately under the same "Computer" key.
      dicScriptVariables.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
      AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
