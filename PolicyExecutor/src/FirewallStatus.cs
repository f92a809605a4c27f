/*
 * Has no inputs of its own. After clearing m_dicRunParameters, Execute passes the inherited
 * AssemblyName value as an input entry to ExecuteDebug, followed by the Status and Result outputs.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class FirewallStatus : ScriptActivity
    {
        public OutArgument<string> Status { get; set; }
        public FirewallStatus()
            : base()
        {
            DisplayName = "Firewall Status";
        }

        /// <summary>
        /// Only delegates to the base; there are no _DisplayArg strings to validate.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            // AssemblyName is declared on the base class and is read from the context like any
            // input. Its entry sets isAssemblyName to false.
            lst.Add(new ScriptArgument(
                Name: "AssemblyName",
                Type: typeof(System.String),
                value: AssemblyName.Get(context),
                Direction: AssemblyName.Direction.ToString(),
                isInArgument: true,
                isAssemblyName:false));

            lst.Add(new ScriptArgument(
                Name: "Status",
                Type: typeof(System.String),
                context: context,
                arg: Status,
                isInArgument: false));        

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
