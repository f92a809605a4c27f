/*
 * Passes the DNS scavenging settings to ExecuteDebug. These are two boolean switches and three
 * optional intervals typed as nullable doubles, plus an integer Result. CacheMetadata checks each
 * interval with ValidateNotRequiredNumber, passing both its designer text and its InArgument. Each
 * interval adds a value entry and a linked _Item object under its own name. The booleans add only
 * a value entry.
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
  public sealed class SetDNSScavenging : ScriptActivity
  {
    public SetDNSScavenging()
    {
      this.DisplayName = "Set DNS Scavenging";
      // Both switches start true through implicit conversion from bool literals to
      // InArgument<bool>.
      this.EnableScavenging = true;
      this.StartScavenging = true;
    }

    public InArgument<bool> EnableScavenging { get; set; }
    /// <summary>
    /// The three intervals are double?, so an unset interval reads as null rather than 0.
    /// </summary>
    public InArgument<double?> ScavengingInterval { get; set; } 
    public string ScavengingInterval_DisplayArg { get; set; }
    public InArgument<object> ScavengingInterval_Item { get; set; }
    public string ScavengingInterval_ItemProp { get; set; }
    public InArgument<double?> DefaultNoRefreshInterval { get; set; } 
    public string DefaultNoRefreshInterval_DisplayArg { get; set; }
    public InArgument<object> DefaultNoRefreshInterval_Item { get; set; }
    public string DefaultNoRefreshInterval_ItemProp { get; set; }
    public InArgument<double?> DefaultRefreshInterval { get; set; } 
    public string DefaultRefreshInterval_DisplayArg { get; set; }
    public InArgument<object> DefaultRefreshInterval_Item { get; set; }
    public string DefaultRefreshInterval_ItemProp { get; set; }
    public InArgument<bool> StartScavenging { get; set; }
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      // Unlike ValidateRequiredString, this call also receives the InArgument. The intervals are
      // checked in the order scavenging, refresh, no-refresh, the same order used in Execute.
      ValidateNotRequiredNumber(metadata, "ScavengingInterval", this.ScavengingInterval_DisplayArg, this.ScavengingInterval);
      ValidateNotRequiredNumber(metadata, "DefaultRefreshInterval", this.DefaultRefreshInterval_DisplayArg, this.DefaultRefreshInterval);
      ValidateNotRequiredNumber(metadata, "DefaultNoRefreshInterval", this.DefaultNoRefreshInterval_DisplayArg, this.DefaultNoRefreshInterval);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      // Both booleans are added before the intervals, so the list order differs from the property
      // order.
      dicScriptVariables.Add(new ScriptArgument("EnableScavenging", typeof(bool), this.EnableScavenging.Get(context), this.EnableScavenging.Direction.ToString(), true));

      dicScriptVariables.Add(new ScriptArgument("StartScavenging", typeof(bool), this.StartScavenging.Get(context), this.StartScavenging.Direction.ToString(), true));

      // A null double? boxes to a null object, so an unset interval reaches the ScriptArgument as
      // null.
      object scavenginginterval = this.ScavengingInterval.Get(context);
      dicScriptVariables.Add(new ScriptArgument("ScavengingInterval", this.ScavengingInterval_ItemProp, typeof(Nullable<double>), scavenginginterval, this.ScavengingInterval.Direction.ToString(), true));
      AddLinkedOjbect("ScavengingInterval", this.ScavengingInterval_Item.Get(context));

      // DefaultRefreshInterval comes before DefaultNoRefreshInterval here, although the properties
      // are declared in the other order.
      dicScriptVariables.Add(new ScriptArgument("DefaultRefreshInterval", this.DefaultRefreshInterval_ItemProp, typeof(Nullable<double>), this.DefaultRefreshInterval.Get(context), this.DefaultRefreshInterval.Direction.ToString(), true));
      AddLinkedOjbect("DefaultRefreshInterval", this.DefaultRefreshInterval_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("DefaultNoRefreshInterval", this.DefaultNoRefreshInterval_ItemProp, typeof(Nullable<double>), this.DefaultNoRefreshInterval.Get(context), this.DefaultNoRefreshInterval.Direction.ToString(), true));
      AddLinkedOjbect("DefaultNoRefreshInterval", this.DefaultNoRefreshInterval_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
