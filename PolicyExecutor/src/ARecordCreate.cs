/*
 * Gathers the zone, record name and IP address for an A record from workflow arguments and hands
 * them, with an integer Result, to ExecuteDebug as a list of ScriptArgument entries. CacheMetadata
 * checks the designer text of all three inputs through ValidateRequiredString. At run time each
 * input adds a value entry, and then its _Item object is passed to AddLinkedOjbect under the same
 * key, so every input name appears twice.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class ARecordCreate : ScriptActivity
  {
    public ARecordCreate()
    {
      this.DisplayName = "A Record Create";
    }

    /// <summary>
    /// Each input is a set of four members: the typed value, a _DisplayArg string used only for
    /// validation, an _Item object passed to AddLinkedOjbect, and an _ItemProp string stored in the
    /// ScriptArgument next to the value.
    /// </summary>
    public InArgument<string> Zone { get; set; } 
    public string Zone_DisplayArg { get; set; }
    public InArgument<object> Zone_Item { get; set; }
    public string Zone_ItemProp { get; set; }
    public InArgument<string> Name { get; set; } 
    public string Name_DisplayArg { get; set; }
    public InArgument<object> Name_Item { get; set; }
    public string Name_ItemProp { get; set; }
    public InArgument<string> IPAddress { get; set; } 
    public string IPAddress_DisplayArg { get; set; }
    public InArgument<object> IPAddress_Item { get; set; }
    public string IPAddress_ItemProp { get; set; }
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      // The check uses the _DisplayArg text, not the InArgument itself, so it runs at design time
      // against what the designer entered.
      ValidateRequiredString(metadata, "Zone", this.Zone_DisplayArg);
      ValidateRequiredString(metadata, "Name", this.Name_DisplayArg);
      ValidateRequiredString(metadata, "IPAddress", this.IPAddress_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      // Inherited state is reset at the start of each run, before any argument or linked object is
      // added.
      m_dicRunParameters.Clear();
      dicScriptVariables.Add(new ScriptArgument("Zone", this.Zone_ItemProp, typeof(string), this.Zone.Get(context), this.Zone.Direction.ToString(), true));
      AddLinkedOjbect("Zone", this.Zone_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("Name", this.Name_ItemProp, typeof(string), this.Name.Get(context), this.Name.Direction.ToString(), true));
      AddLinkedOjbect("Name", this.Name_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("IPAddress", this.IPAddress_ItemProp, typeof(string), this.IPAddress.Get(context), this.IPAddress.Direction.ToString(), true));
      AddLinkedOjbect("IPAddress", this.IPAddress_Item.Get(context));

      // Result is built from the context and the OutArgument rather than from a value, the same
      // overload every output in these activities uses.
      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
