/*
 * Defines an activity that asks a computer for the newest events in a named log. Its three inputs,
 * Computer, LogName and Count, each come with display, item and item-property companions.
 * CacheMetadata requires a display value for all three. Execute clears m_dicRunParameters, appends
 * each input followed by its linked item, then appends the Events sequence and the integer Result,
 * and runs the list with ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class GetNEvents : ScriptActivity
    {
        public GetNEvents()
        {
            this.DisplayName = "Get Newest N Events";
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<Object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<string> LogName { get; set; }
        public string LogName_DisplayArg { get; set; }
        public InArgument<Object> LogName_Item { get; set; }
        public string LogName_ItemProp { get; set; }

        /// <summary>
        /// Count is a string, and its ScriptArgument also declares System.String, so a value such
        /// as 10 reaches the runner as the text "10".
        /// </summary>
        public InArgument<String> Count { get; set; }
        public string Count_DisplayArg { get; set; }
        public InArgument<Object> Count_Item { get; set; }
        public string Count_ItemProp { get; set; }

        public OutArgument<IEnumerable<Object>> Events { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
            ValidateRequiredString(metadata, "LogName", this.LogName_DisplayArg);
            // All three inputs are checked here, each against its own display string and under a
            // key equal to its argument name.
            ValidateRequiredString(metadata, "Count", this.Count_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            lstArgs.Add(new ScriptArgument("Computer",
                Computer_ItemProp,
                typeof(System.String),
                Computer.Get(context),
                Computer.Direction.ToString(),
                true));
            this.AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

            lstArgs.Add(new ScriptArgument("LogName",
                this.LogName_ItemProp,
                typeof(System.String),
                LogName.Get(context),
                LogName.Direction.ToString(),
                true));
            // Each AddLinkedOjbect call follows its own input, so the three linked items are keyed
            // Computer, LogName and Count.
            this.AddLinkedOjbect("LogName", this.LogName_Item.Get(context));

            lstArgs.Add(new ScriptArgument("Count",
                Count_ItemProp,
                typeof(System.String),
                Count.Get(context),
                Count.Direction.ToString(),
                true));
            this.AddLinkedOjbect("Count", this.Count_Item.Get(context));

            // Output parameters
            lstArgs.Add(new ScriptArgument("Events",
                typeof(IEnumerable<Object>),
                context,
                Events,
                false));

                lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // The list holds five entries in order: Computer, LogName, Count, Events, Result.
            ExecuteDebug(lstArgs);
        }
    }
}
