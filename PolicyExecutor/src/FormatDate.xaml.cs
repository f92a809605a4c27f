/*
 * Workflow activity that sends a date, a required format string and a UTC switch through the
 * inherited ExecuteDebug. CacheMetadata adds a design-time check on the date. Execute builds one
 * ScriptArgument per input, registers a linked object only for the date, and adds two output
 * entries: Result and FormattedDate.
 */
using System;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class FormatDate : ScriptActivity
    {
        public FormatDate()
		{
            DisplayName = "Format Date";
		}

        public InArgument<DateTime> Date { get; set; }
        public string Date_DisplayArg { get; set; }
        public InArgument<object> Date_Item { get; set; }
        public string Date_ItemProp { get; set; }

        [RequiredArgument]
        public InArgument<string> Format { get; set; }
        
        public InArgument<bool> UTC { get; set; }

        public OutArgument<string> FormattedDate { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
            base.CacheMetadata(metadata);
            // Format is enforced by the RequiredArgument attribute. Date goes through
            // ValidateRequiredDate, which receives the InArgument itself as well as its display
            // text.
            ValidateRequiredDate(metadata, "Date", Date_DisplayArg, Date);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("Date", Date_ItemProp, typeof(DateTime), Date.Get(context), Date.Direction.ToString(), true));
            AddLinkedOjbect("Date", Date_Item.Get(context));
            // Format and UTC have no item property and no linked object, so they are only passed
            // as plain values.
            lParms.Add(new ScriptArgument("Format", typeof(string), Format.Get(context), Format.Direction.ToString(), false));
            lParms.Add(new ScriptArgument("UTC", typeof(string), UTC.Get(context), UTC.Direction.ToString(), true));
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // FormattedDate is bound the same way as Result: the context and the OutArgument are
            // passed, not a value.
            lParms.Add(new ScriptArgument("FormattedDate", typeof(string), context, FormattedDate, false));

            ExecuteDebug(lParms);
        }
    }
}
