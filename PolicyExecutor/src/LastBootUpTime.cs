/*
 * Takes one computer name and returns two DateTime outputs, a string and Result through
 * ExecuteDebug. Execute clears m_dicRunParameters, adds Computer with its item property, registers
 * the linked item and then appends the outputs.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class LastBootUpTime : ScriptActivity
    {
        /// <summary>
        /// No CacheMetadata override follows, so this class never passes Computer_DisplayArg to
        /// ValidateRequiredString.
        /// </summary>
        public LastBootUpTime()
            : base()
        {
            DisplayName = "Last BootUp Time";
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        /// <summary>
        /// Both DateTime outputs get entries typed System.DateTime, and their Name strings keep the
        /// dt prefix exactly.
        /// </summary>
        public OutArgument<DateTime> dtLastBootTime { get; set; }

        public OutArgument<DateTime> dtLastBootTime_UTC { get; set; }

        public OutArgument<string> LastBootTimeString { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            lst.Add(new ScriptArgument(
                Name: "Computer",
                strItemProp: Computer_ItemProp,
                Type: typeof(System.String),
                value: Computer.Get(context),
                Direction: Computer.Direction.ToString(),
                isInArgument: true));

            // Registered under "Computer", the same name string as the entry just added.
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            lst.Add(new ScriptArgument(
                Name: "dtLastBootTime",
                Type: typeof(System.DateTime),
                context: context,
                arg: dtLastBootTime,
                isInArgument: false));

            lst.Add(new ScriptArgument(
                Name: "dtLastBootTime_UTC",
                Type: typeof(System.DateTime),
                context: context,
                arg: dtLastBootTime_UTC,
                isInArgument: false));

            lst.Add(new ScriptArgument(
                Name: "LastBootTimeString",
                Type: typeof(System.String),
                context: context,
                arg: LastBootTimeString,
                isInArgument: false));

            // Result is appended last, after the three boot-time outputs.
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
