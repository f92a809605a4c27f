/*
 * Prints a test page on a named printer. The flow is the same as the print-job cancel activity:
 * validate the designer text, pass PrinterName with its item property, link the item object, add
 * Result and call ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class PrintTestPage : ScriptActivity
    {
        public InArgument<string> PrinterName { get; set; }
		public string PrinterName_DisplayArg{ get; set; }
		public InArgument<object> PrinterName_Item { get; set; }
		public string PrinterName_ItemProp { get; set; }

		public PrintTestPage()
        {
            this.DisplayName = "Print Test Page";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Blocks the workflow at validation time when no printer name was entered.
            ValidateRequiredString(metadata, "PrinterName", PrinterName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
			// The item property name goes with the value so the run knows which property of the
			// linked item it refers to.
			objArgs.Add(new ScriptArgument("PrinterName", PrinterName_ItemProp, typeof(string), PrinterName.Get(context), PrinterName.Direction.ToString(), true));
			this.AddLinkedOjbect("PrinterName", PrinterName_Item.Get(context));
			objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            this.ExecuteDebug(objArgs);
        }
    }
}
