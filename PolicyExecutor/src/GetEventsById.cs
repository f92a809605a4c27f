/*
 * Reads a computer, a log name and an event id, all required and all strings, and passes them to
 * ExecuteDebug. It also passes an Events collection output and an integer Result. Each input adds
 * a value entry and a linked _Item object under the same key. CacheMetadata validates all three by
 * their designer text.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class GetEventsById : ScriptActivity
  {
    public GetEventsById()
    {
      this.DisplayName = "Get Events By Id";
    }

    public InArgument<string> Computer { get; set; } 
    public string Computer_DisplayArg { get; set; }
    public InArgument<object> Computer_Item { get; set; }
    public string Computer_ItemProp { get; set; }
    public InArgument<string> LogName { get; set; } 
    public string LogName_DisplayArg { get; set; }
    public InArgument<object> LogName_Item { get; set; }
    public string LogName_ItemProp { get; set; }
    /// <summary>
    /// EventId is a string, not a number, so it is validated with ValidateRequiredString and
    /// declared as typeof(string).
    /// </summary>
    public InArgument<string> EventId { get; set; } 
    public string EventId_DisplayArg { get; set; }
    public InArgument<object> EventId_Item { get; set; }
    public string EventId_ItemProp { get; set; }
    /// <summary>
    /// A collection output; it is paired with its name through the context-based ScriptArgument
    /// overload.
    /// </summary>
    public OutArgument<IEnumerable<object>> Events { get; set; } 
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
      ValidateRequiredString(metadata, "LogName", this.LogName_DisplayArg);
      ValidateRequiredString(metadata, "EventId", this.EventId_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      dicScriptVariables.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
      AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("LogName", this.LogName_ItemProp, typeof(string), this.LogName.Get(context), this.LogName.Direction.ToString(), true));
      AddLinkedOjbect("LogName", this.LogName_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("EventId", this.EventId_ItemProp, typeof(string), this.EventId.Get(context), this.EventId.Direction.ToString(), true));
      AddLinkedOjbect("EventId", this.EventId_Item.Get(context));

      // Events goes into the list after every input and before Result.
      dicScriptVariables.Add(new ScriptArgument("Events", typeof(IEnumerable<object>), context, Events));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
