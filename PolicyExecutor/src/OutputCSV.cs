/*
 * Defines a workflow activity that takes a file path, a sequence of objects, a delimiter and two
 * flags, NoType and Overwrite, and forwards them with the int Result binding to ExecuteDebug. The
 * object sequence travels differently from the other inputs: its script argument carries no value,
 * and the sequence itself is attached as the linked object under the name Data. CacheMetadata
 * requires Path and Data designer text.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class OutputCSV : ScriptActivity
    {
        public OutputCSV()
        {
            this.DisplayName = "Output CSV";
        }
        public InArgument<string> Path { get; set; }
        public string Path_DisplayArg { get; set; }
        public InArgument<object> Path_Item { get; set; }
        public string Path_ItemProp { get; set; }
        public InArgument<IEnumerable<Object>> Data { get; set; }
        public string Data_DisplayArg { get; set; }
        public InArgument<object> Data_Item { get; set; }
        public string Data_ItemProp { get; set; }
        public InArgument<string> Delimiter { get; set; }
        public string Delimiter_DisplayArg { get; set; }
        /// <summary>
        /// Delimiter_Item is declared as a string argument, unlike the object-typed _Item
        /// properties of Path and Data. Its value still goes to AddLinkedOjbect.
        /// </summary>
        public InArgument<string> Delimiter_Item { get; set; }
        public string Delimiter_ItemProp { get; set; }
        public InArgument<bool> NoType { get; set; }
        public InArgument<bool> Overwrite { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Path", Path_DisplayArg); //Required Argument
            ValidateRequiredString(metadata, "Data", Data_DisplayArg); //Required Argument
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("Path", this.Path_ItemProp, typeof(string), Path.Get(context), this.Path.Direction.ToString(), true));
            base.AddLinkedOjbect("Path", this.Path_Item.Get(context)); 
            // The value slot is null. The actual IEnumerable from Data.Get is passed on the next
            // line as the linked object, and Data_Item is never read.
            ExecuteParams.Add(new ScriptArgument("Data", this.Data_ItemProp, typeof(string), null, this.Data.Direction.ToString(), true));
            base.AddLinkedOjbect("Data", this.Data.Get(context)); 
            ExecuteParams.Add(new ScriptArgument("Delimiter", this.Delimiter_ItemProp, typeof(string), Delimiter.Get(context), this.Delimiter.Direction.ToString(), true));
            base.AddLinkedOjbect("Delimiter", this.Delimiter_Item.Get(context)); 
            // NoType and Overwrite have no _Item companions and no design-time checks, and are
            // passed as plain bool values.
            ExecuteParams.Add(new ScriptArgument("NoType", typeof(bool), NoType.Get(context), this.NoType.Direction.ToString(), true));
            ExecuteParams.Add(new ScriptArgument("Overwrite", typeof(bool), Overwrite.Get(context), this.Overwrite.Direction.ToString(), true));
            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }
    }
}
