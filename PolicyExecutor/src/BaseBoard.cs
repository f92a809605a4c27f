/*
 * An activity with only outputs. Execute lists six string results and the inherited Result as
 * entries, and hands the list to ExecuteDebug. Each entry carries the context and its OutArgument
 * rather than a value. m_dicRunParameters is base-class state that persists between executions,
 * and it is cleared before the list is built.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class BaseBoard : ScriptActivity
    {
        /// <summary>
        /// Sets only the label. There are no input arguments, and CacheMetadata is not overridden,
        /// so nothing is validated here.
        /// </summary>
        public BaseBoard()
            : base()
        {
            DisplayName = "BaseBoard Information";
        }

        public OutArgument<string> Name { get; set; }

        public OutArgument<string> Manufacturer { get; set; }

        public OutArgument<string> Product { get; set; }

        public OutArgument<string> SerialNumber { get; set; }
        
        public OutArgument<string> Status { get; set; }

        public OutArgument<string> Version { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            // Clearing first removes entries left from an earlier execution of this instance
            // before the current run adds any.
            m_dicRunParameters.Clear();
            // Each Name string repeats its property's name exactly, and isInArgument false marks
            // the entry as an output.
            lst.Add(new ScriptArgument(
                Name: "Name",
                Type: typeof(System.String),
                context: context,
                arg: Name,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Manufacturer",
                Type: typeof(System.String),
                context: context,
                arg: Manufacturer,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Product",
                Type: typeof(System.String),
                context: context,
                arg: Product,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "SerialNumber",
                Type: typeof(System.String),
                context: context,
                arg: SerialNumber,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Status",
                Type: typeof(System.String),
                context: context,
                arg: Status,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Version",
                Type: typeof(System.String),
                context: context,
                arg: Version,
                isInArgument: false));        

            // Result is typed Int32 and comes from the base class, unlike the string outputs
            // above.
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
