/*
 * Activity that passes a WMI namespace, a class name and an optional filter string to the
 * inherited ExecuteDebug. It gets back an object collection in ResultObject plus an int Result.
 * Each of the three inputs may also carry a linked item object, registered under the same name
 * through AddLinkedOjbect. Only Namespace and WmiClass are checked at design time.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class GetWmiObject : ScriptActivity
    {
        public InArgument<string> Namespace { get; set; }
        public string Namespace_DisplayArg { get; set; }
        public InArgument<object> Namespace_Item { get; set; }
        public string Namespace_ItemProp { get; set; }

        public InArgument<string> WmiClass { get; set; }
        public string WmiClass_DisplayArg { get; set; }
        public InArgument<object> WmiClass_Item { get; set; }
        public string WmiClass_ItemProp { get; set; }

        public InArgument<string> Filter { get; set; }
        public string Filter_DisplayArg { get; set; }
        public InArgument<object> Filter_Item { get; set; }
        public string Filter_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> ResultObject { get; set; }

        public GetWmiObject()
        {
            this.DisplayName = "Get WMI Object";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Namespace", Namespace_DisplayArg);
            // Neither check enforces a format, so any non-empty namespace or class text passes
            // design time.
            ValidateRequiredString(metadata, "WmiClass", WmiClass_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data

            // Build the script arguments.
            List<ScriptArgument> gets = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            gets.Add(new ScriptArgument("Namespace", Namespace_ItemProp, typeof(string), Namespace.Get(context), Namespace.Direction.ToString(), true));
            AddLinkedOjbect("Namespace", Namespace_Item.Get(context));

            gets.Add(new ScriptArgument("WmiClass", WmiClass_ItemProp, typeof(string), WmiClass.Get(context), WmiClass.Direction.ToString(), true));
            AddLinkedOjbect("WmiClass", WmiClass_Item.Get(context));

            // Filter is treated as optional: CacheMetadata does not check it, and it is the only
            // input here built with false as the final ScriptArgument flag.
            gets.Add(new ScriptArgument("Filter", Filter_ItemProp, typeof(string), Filter.Get(context), Filter.Direction.ToString(), false));
            AddLinkedOjbect("Filter", Filter_Item.Get(context));
            gets.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            // ResultObject is bound through the context, like Result, so the run can set both
            // outputs.
            gets.Add(new ScriptArgument("ResultObject", typeof(IEnumerable<object>), context, this.ResultObject, false));
            #endregion
            this.ExecuteDebug(gets);

        }

    }

}
