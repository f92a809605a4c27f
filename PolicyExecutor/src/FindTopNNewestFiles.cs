/*
 * Collects a folder, a filter, a recurse flag and a numeric count, and returns a file list plus
 * Result through ExecuteDebug. Folder, Filter and Count each pair an InArgument with three
 * companions: a _DisplayArg string checked in CacheMetadata, an _Item object handed to
 * AddLinkedOjbect, and an _ItemProp string. Recurse has only the InArgument. Execute clears
 * m_dicRunParameters and appends the inputs in declaration order, with each linked input followed
 * by its AddLinkedOjbect call, then appends FileList and Result.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class FindTopNNewestFiles : ScriptActivity
    {
        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }

        public InArgument<string> Filter { get; set; }
        public string Filter_DisplayArg { get; set; }
        public InArgument<object> Filter_Item { get; set; }
        public string Filter_ItemProp { get; set; }

        public InArgument<bool> Recurse { get; set; }

        /// <summary>
        /// Count is a double, so a count of 10 reaches its entry as the double 10.0.
        /// </summary>
        public InArgument<double> Count { get; set; }
        public string Count_DisplayArg { get; set; }
        public InArgument<object> Count_Item { get; set; }
        public string Count_ItemProp { get; set; }

        /// <summary>
        /// An output collection of untyped objects; its entry declares IEnumerable&lt;Object&gt; as
        /// the type.
        /// </summary>
        public OutArgument<IEnumerable<object>> FileList { get; set; }

        public FindTopNNewestFiles()
            : base()
        {
            DisplayName = "Find Top N Newest Files";
            // InArgument<bool> has an implicit conversion from bool, so this sets a literal
            // default of false that a workflow binding can replace.
            Recurse = false;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // All three checks look at the _DisplayArg strings; Recurse has none and is not
            // checked.
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg); 
            ValidateRequiredString(metadata, "Filter", Filter_DisplayArg);  
            ValidateRequiredString(metadata, "Count", Count_DisplayArg);    
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();
            // Cleared before any entry or linked item is added in this run.
            m_dicRunParameters.Clear();

            lst.Add(new ScriptArgument(
                Name: "Folder",
                strItemProp: Folder_ItemProp,
                Type: typeof(System.String),
                value: Folder.Get(context),
                Direction: Folder.Direction.ToString(),
                isInArgument: true));                    

            AddLinkedOjbect("Folder",Folder_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "Filter",
                Type: typeof(System.String),
                value: Filter.Get(context),
                Direction: Filter.Direction.ToString(),
                isInArgument: true));                    

            AddLinkedOjbect("Filter",Filter_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "Recurse",
                Type: typeof(System.String),
                value: Recurse.Get(context),
                Direction: Recurse.Direction.ToString(),
                isInArgument: true));                    

            lst.Add(new ScriptArgument(
                Name: "Count",
                strItemProp: Count_ItemProp,
                Type: typeof(System.Double),
                value: Count.Get(context),
                Direction: Count.Direction.ToString(),
                isInArgument: true));                    

            AddLinkedOjbect("Count",Count_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "FileList",
                Type: typeof(System.Collections.Generic.IEnumerable<System.Object>),
                context: context,
                arg: FileList,
                isInArgument: false));        

            // Result is appended after FileList and closes the list.
            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));


            ExecuteDebug(
                execArgs: lst);
        }
    }
}
