/*
 * Workflow activity that sends a folder, a filter, a recurse flag and a count to a script run and
 * declares a FileList collection output. The constructor turns recursion off by default.
 * CacheMetadata requires Folder, Filter and Count. Execute clears the run-parameter dictionary,
 * adds each input with its linked object, then adds FileList and Result and calls ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class FindTopNFilesBySize : ScriptActivity
    {
        public FindTopNFilesBySize()
        {
            DisplayName = "Find Top N Files By Size";

            // Recurse defaults to false, so only the top folder is covered unless a workflow binds
            // it to true.
            Recurse =  false;
        }

        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
        public InArgument<string> Filter { get; set; }
        public string Filter_DisplayArg { get; set; }
        public InArgument<object> Filter_Item { get; set; }
        public string Filter_ItemProp { get; set; }
        /// <summary>
        /// Recurse has no display string, item or item property, so it can only be set directly on
        /// the activity.
        /// </summary>
        public InArgument<bool> Recurse { get; set; }
        public InArgument<double> Count { get; set; }
        public string Count_DisplayArg { get; set; }
        public InArgument<object> Count_Item { get; set; }
        public string Count_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> FileList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);
            ValidateRequiredString(metadata, "Filter", Filter_DisplayArg);
            // Count is checked through its display text with the same string check as Folder and
            // Filter, although its argument type is double.
            ValidateRequiredString(metadata, "Count", Count_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared before any argument is built, so linked objects from a previous run of this
            // instance do not remain.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("Folder", Folder_ItemProp, typeof(string), Folder.Get(context), Folder.Direction.ToString(), true));
            AddLinkedOjbect("Folder", Folder_Item.Get(context));

            scriptArgs.Add(new ScriptArgument("Filter", Filter_ItemProp, typeof(string), Filter.Get(context), Filter.Direction.ToString(), true));
            AddLinkedOjbect("Filter", Filter_Item.Get(context));

            // Recurse goes through the overload without an item property, and no AddLinkedOjbect
            // call follows it.
            scriptArgs.Add(new ScriptArgument("Recurse", typeof(string), Recurse.Get(context), Recurse.Direction.ToString(), true));
            scriptArgs.Add(new ScriptArgument("Count", Count_ItemProp, typeof(double), Count.Get(context), Count.Direction.ToString(), true));
            AddLinkedOjbect("Count", Count_Item.Get(context));

            // FileList and Result are outputs. They pass the context and the OutArgument rather
            // than a value read at this point.
            scriptArgs.Add(new ScriptArgument("FileList", typeof(System.Collections.Generic.IEnumerable<object>), context, FileList, false));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}
