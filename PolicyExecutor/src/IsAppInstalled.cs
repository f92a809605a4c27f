/*
 * Takes a required computer and application name and passes them to ExecuteDebug. It also passes
 * an integer Result and a string output named Conditional. Both inputs are validated by their
 * designer text. Each input adds a value entry plus a linked _Item object under its own name.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class IsAppInstalled : ScriptActivity
  {
    public InArgument<string> Computer { get; set; } 
    public string Computer_DisplayArg { get; set; }
    public InArgument<object> Computer_Item { get; set; }
    public string Computer_ItemProp { get; set; }
    public InArgument<string> Application { get; set; } 
    public string Application_DisplayArg { get; set; }
    public InArgument<object> Application_Item { get; set; }
    public string Application_ItemProp { get; set; }
    /// <summary>
    /// Conditional is declared as a string, not a bool.
    /// </summary>
    public OutArgument<string> Conditional { get; set; } 


    public IsAppInstalled()
    {
      this.DisplayName = "Is Application Installed";
    }




    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);
      // Both checks look at the _DisplayArg strings, not at the InArguments.
      ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
      ValidateRequiredString(metadata, "Application", this.Application_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      dicScriptVariables.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
      AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("Application", this.Application_ItemProp, typeof(string), this.Application.Get(context), this.Application.Direction.ToString(), true));
      AddLinkedOjbect("Application", this.Application_Item.Get(context));

      // Here Result is added before Conditional, unlike the other activities, where Result is
      // always last.
      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));

      dicScriptVariables.Add(new ScriptArgument("Conditional", typeof(string), context, Conditional));
      ExecuteDebug(dicScriptVariables);

    }  // End Sub
  } // End Class

} // End Namespace
