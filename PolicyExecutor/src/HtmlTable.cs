/*
 * Takes a collection in Data and an optional Property string, and passes them with two outputs,
 * TableHtml and TableHtmlString, and an integer Result to ExecuteDebug. Only Data is checked in
 * CacheMetadata. Data is handled differently from the other inputs: its entry holds no value, and
 * the collection itself is passed as the linked object.
 */
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;

namespace PolicyExecutor
{
  public sealed class HtmlTable : ScriptActivity
  {
    public HtmlTable()
    {
      this.DisplayName = "Html Table";
    }

    public InArgument<IEnumerable<object>> Data { get; set; } 
    public string Data_DisplayArg { get; set; }
    public InArgument<object> Data_Item { get; set; }
    public string Data_ItemProp { get; set; }
    public InArgument<string> Property { get; set; } 
    public string Property_DisplayArg { get; set; }
    public InArgument<object> Property_Item { get; set; }
    public string Property_ItemProp { get; set; }
    public OutArgument<IEnumerable<object>> TableHtml { get; set; } 
    public OutArgument<string> TableHtmlString { get; set; } 
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      // Property has no check, so it may be left empty in the designer.
      ValidateRequiredString(metadata, "Data", this.Data_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      // The value slot is null here, and the Data collection is passed to AddLinkedOjbect on the
      // next line instead of Data_Item.
      dicScriptVariables.Add(new ScriptArgument("Data", this.Data_ItemProp, typeof(string), null, this.Data.Direction.ToString(), true));
      AddLinkedOjbect("Data", this.Data.Get(context));

      dicScriptVariables.Add(new ScriptArgument("Property", this.Property_ItemProp, typeof(string), this.Property.Get(context), this.Property.Direction.ToString(), true));
      AddLinkedOjbect("Property", this.Property_Item.Get(context));

      // The same result is exposed twice, as a collection and as a single string.
      dicScriptVariables.Add(new ScriptArgument("TableHtml", typeof(IEnumerable<object>), context, TableHtml));

      dicScriptVariables.Add(new ScriptArgument("TableHtmlString", typeof(string), context, TableHtmlString));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));
      ExecuteDebug(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
