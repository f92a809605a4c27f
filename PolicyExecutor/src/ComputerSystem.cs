/*
 * Declares ten string outputs describing a computer system and passes each one, with an integer
 * Result, to ExecuteDebug as a ScriptArgument built from the context and the output argument.
 * Nothing is read from the workflow. There are no inputs, so the class keeps the inherited
 * CacheMetadata and adds no validation. The name strings are written separately from the
 * properties, so renaming a property means changing its string too.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class ComputerSystem : ScriptActivity
  {
    public ComputerSystem()
    {
      this.DisplayName = "Computer System Information";
    }


    /// <summary>
    /// All ten are strings, TotalPhysicalMemory and NumberOfProcessors included, and each is
    /// declared to ScriptArgument as typeof(string).
    /// </summary>
    public OutArgument<string> Domain { get; set; } 
    public OutArgument<string> Model { get; set; } 
    public OutArgument<string> Name { get; set; } 
    public OutArgument<string> Manufacturer { get; set; } 
    public OutArgument<string> PrimaryOwnerName { get; set; } 
    public OutArgument<string> TotalPhysicalMemory { get; set; } 
    public OutArgument<string> Description { get; set; } 
    public OutArgument<string> Status { get; set; } 
    public OutArgument<string> NumberOfProcessors { get; set; } 
    public OutArgument<string> SystemType { get; set; } 
    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      // Cleared before the list is built, so each run starts without parameters left over from an
      // earlier run on this instance.
      m_dicRunParameters.Clear();
      dicScriptVariables.Add(new ScriptArgument("Domain", typeof(string), context, Domain));

      dicScriptVariables.Add(new ScriptArgument("Model", typeof(string), context, Model));

      dicScriptVariables.Add(new ScriptArgument("Name", typeof(string), context, Name));

      dicScriptVariables.Add(new ScriptArgument("Manufacturer", typeof(string), context, Manufacturer));

      dicScriptVariables.Add(new ScriptArgument("PrimaryOwnerName", typeof(string), context, PrimaryOwnerName));

      dicScriptVariables.Add(new ScriptArgument("TotalPhysicalMemory", typeof(string), context, TotalPhysicalMemory));

      dicScriptVariables.Add(new ScriptArgument("Description", typeof(string), context, Description));

      dicScriptVariables.Add(new ScriptArgument("Status", typeof(string), context, Status));

      dicScriptVariables.Add(new ScriptArgument("NumberOfProcessors", typeof(string), context, NumberOfProcessors));

      dicScriptVariables.Add(new ScriptArgument("SystemType", typeof(string), context, SystemType));

      // Result is typed int, unlike the string outputs above, and is added last, just before the
      // list goes to ExecuteDebug.
      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
