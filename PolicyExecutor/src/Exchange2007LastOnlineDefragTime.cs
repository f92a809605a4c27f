/*
 * Workflow activity that passes a database name to a script and reads back OutPut_64,
 * LastDefragDateTime, ResultString and Result. It builds its argument list the same way as the
 * other script activities: the input with its item property and linked object, then the outputs
 * with Result last. Unlike the sibling activities that call ExecuteDebug, it runs through
 * Execute64bit with no runspace type and XML output.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class Exchange2007LastOnlineDefragTime : ScriptActivity
    {
        #region Constructor
        public Exchange2007LastOnlineDefragTime()
        {
            this.DisplayName = "Exchange 2007 Last Online Defrag Time";
        }
        #endregion

        #region Activity Properties
		/// <summary>
		/// Required by the workflow runtime; CacheMetadata separately checks that the designer text
		/// is filled in.
		/// </summary>
		[RequiredArgumentAttribute()]
        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }
        public OutArgument<string> OutPut_64 { get; set; }	
        public OutArgument<System.DateTime> LastDefragDateTime { get; set; }
        public OutArgument<string> ResultString { get; set; }

        #endregion

        #region Code Activity Methods
        // CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // The check runs on Database_DisplayArg, the designer text, not on the runtime value.
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }

        // The NativeActivityContext captures the execution context for an instance of NativeActivity.
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputs = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();

            // The final true flag marks this as an input, matching the false used for every output
            // below.
            inputs.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(string), Database.Get(context), this.Database.Direction.ToString(), true));
            this.AddLinkedOjbect("Database", this.Database_Item.Get(context));
            inputs.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64, false));
            // Registered with the DateTime type so the script's value is bound to
            // LastDefragDateTime as a date, not as text.
            inputs.Add(new ScriptArgument("LastDefragDateTime", typeof(System.DateTime), context, LastDefragDateTime, false));
            inputs.Add(new ScriptArgument("ResultString", typeof(string), context, ResultString, false));
            

            // Result is added after the named outputs, as in the other activities.
            inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

			// RunspaceType.rtNone and OutputType.Xml pick how the script is hosted and how its
			// output comes back.
			Execute64bit(inputs, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
        #endregion
    }
}
