/*
 * Defines a workflow activity that takes an optional custom date-time format and exposes a string
 * output, DateResultString, next to the int Result. Execute packs the format as a named script
 * argument, binds both outputs and calls ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Security.Principal;

namespace PolicyExecutor
{
    public sealed class GetDate : ScriptActivity
    {
        public GetDate()
        {
            this.DisplayName = "Get Date";
        }

        public InArgument<string> CustomDateTimeFormat { get; set; }
        public string CustomDateTimeFormat_DisplayArg { get; set; }
        public InArgument<object> CustomDateTimeFormat_Item { get; set; }
        public string CustomDateTimeFormat_ItemProp { get; set; }
        public OutArgument<string> DateResultString { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Adds no checks of its own, so the format may be left empty at design time.
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            //Add arguments
            ExecuteParams.Add(new ScriptArgument("CustomDateTimeFormat", this.CustomDateTimeFormat_ItemProp, typeof(string), CustomDateTimeFormat.Get(context), this.CustomDateTimeFormat.Direction.ToString(), true));
            base.AddLinkedOjbect("CustomDateTimeFormat", this.CustomDateTimeFormat_Item.Get(context));

            // The output is passed as the context plus the OutArgument, with no value, in the same
            // form as the Result binding below it.
            ExecuteParams.Add(new ScriptArgument("DateResultString", typeof(string), context, this.DateResultString));

            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }

    }
}
