/*
 * Reads the managed paths for a URL. Unlike most sibling activities it runs through Execute64bit,
 * with no runspace type and XML output. The URL goes in with its item property and linked item.
 * Three out arguments and the integer Result come back through the argument list.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class GetManagedPaths : ScriptActivity
    {
		public InArgument<string> URL { get; set; }
		public string URL_DisplayArg{ get; set; }
		public InArgument<object> URL_Item { get; set; }
		public string URL_ItemProp { get; set; }

        public OutArgument<string> OutPut_64 { get; set; }
        public OutArgument<string> ResultString { get; set; }
        public OutArgument<IEnumerable<object>> ManagedPaths { get; set; }

        public GetManagedPaths()
        {
            this.DisplayName = "Get Managed Paths";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Fails design-time validation when no URL text was entered.
            ValidateRequiredString(metadata, "URL", URL_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
			objArgs.Add(new ScriptArgument("URL", URL_ItemProp, typeof(string), URL.Get(context), URL.Direction.ToString(), true));
			this.AddLinkedOjbect("URL", URL_Item.Get(context));
            // Each output argument is passed with the context so that values produced by the run
            // can be set on the bound variable.
            objArgs.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));
            // Declared as IEnumerable<object>, so a script that returns several paths can hand
            // back a sequence rather than one string.
            objArgs.Add(new ScriptArgument("ManagedPaths", typeof(IEnumerable<object>), context, ManagedPaths));
            objArgs.Add(new ScriptArgument("ResultString", typeof(string), context, ResultString));
            objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            // rtNone and OutputType.Xml are execution-engine choices passed to the base method;
            // the other activities here call ExecuteDebug instead.
            this.Execute64bit(objArgs, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}
