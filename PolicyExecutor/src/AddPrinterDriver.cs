/*
 * Defines a workflow activity that collects a printer server name and a run-as mode, packs the
 * server and the integer Result output into a list of ScriptArgument entries, and hands that list
 * to one of two inherited runners. The workflow runtime calls CacheMetadata before execution, and
 * it checks the server's display argument through ValidateRequiredString. Execute then clears the
 * shared m_dicRunParameters, builds the list in order, and picks the runner from RunAsType.
 */
using System;
using System.Collections.Generic;
using System.Activities.Statements;
using System.Activities;
using System.ComponentModel;
using System.Collections.Generic;
using System.Management.Automation;

namespace PolicyExecutor {
    public sealed class AddPrinterDriver : ScriptActivity
    {
        // Define an activity input arguments of type string
        public InArgument<string> PrinterServer { get; set; }
        public string PrinterServer_DisplayArg { get; set; }
        public InArgument<Object> PrinterServer_Item { get; set; }
        public string PrinterServer_ItemProp { get; set; }
        
        [RequiredArgument]
        public InArgument<string> RunAsType { get; set; }

        //  A constructor that takes no arguments.
        public AddPrinterDriver()
        {
            this.DisplayName = "Add Printer Driver";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "PrinterServer", this.PrinterServer_DisplayArg);
        }
        
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            
            lstArgs.Add(new ScriptArgument("PrinterServer",
                this.PrinterServer_ItemProp,
                typeof(System.String),
                PrinterServer.Get(context),
                PrinterServer.Direction.ToString(),
                true));
            // The linked item is registered under the same key as the ScriptArgument above,
            // PrinterServer.
            this.AddLinkedOjbect("PrinterServer", this.PrinterServer_Item.Get(context));
                        
            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // RunAsType is wrapped in a ScriptArgument but never added to lstArgs, so it is not
            // passed to the runner as an argument; only its Value is read to pick the runner.
            ScriptArgument arRunAs = new ScriptArgument("RunAsType", typeof(System.String),
                RunAsType.Get(context),
                RunAsType.Direction.ToString(),
                true);
            // Designer in any letter case, for example "designer", goes to ExecuteDebug, and every
            // other RunAsType text is handed to ExecuteAsLoggedOnUser.
            if (!((string)arRunAs.Value).Equals("Designer", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteAsLoggedOnUser(lstArgs, ((string)arRunAs.Value));
            }
            else
            {
                ExecuteDebug(lstArgs);
            }
        }
    }
}
