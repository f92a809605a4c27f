/*
 * Defines an activity that passes a required printer name to the base ScriptActivity's script.
 * Execute builds the PrinterName and Result arguments with the linked item. When RunningAsSystem
 * is true it calls ExecuteAsLoggedOnUser and returns; otherwise it calls ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;

namespace PolicyExecutor
{
    public sealed class SetDefaultPrinter : ScriptActivity
    {
        public SetDefaultPrinter()
            : base()
        {
            DisplayName = "Set Default Printer";
        }
        
        public InArgument<string> PrinterName { get; set; }

        public string PrinterName_DisplayArg { get; set; }

        public InArgument<object> PrinterName_Item { get; set; }

        public string PrinterName_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "PrinterName", PrinterName_DisplayArg);
        }
        
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            
            lArgs.Add(new ScriptArgument("PrinterName", PrinterName_ItemProp, typeof(string), this.PrinterName.Get(context), this.PrinterName.Direction.ToString(), true));
            AddLinkedOjbect("PrinterName", PrinterName_Item.Get(context));

            lArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            // The return after ExecuteAsLoggedOnUser keeps the script from also running through
            // ExecuteDebug; the identifier "CLU" is passed unchanged.
            if (RunningAsSystem())
            {
                ExecuteAsLoggedOnUser(lArgs, "CLU");                
                return;
            }

            ExecuteDebug(lArgs);
        }

    }
}
