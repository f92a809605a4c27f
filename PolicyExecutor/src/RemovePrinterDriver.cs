using System.Activities;
using System.Collections.Generic;
using System.Linq;

namespace PolicyExecutor
{
    /// <summary>
    /// Removes a printer driver by name and optionally the printers that use it.
    /// </summary>
    public sealed class RemovePrinterDriver : ScriptActivity
    {
        //VARIABLES
        public InArgument<string> PrinterDriverName { get; set; }
        /// <summary>
        /// Designer name, linked source object and chosen source property for the driver name.
        /// </summary>
        public string PrinterDriverName_DisplayArg { get; set; }
        /// <summary>
        /// Typed as object so any linked value, not only a string, can be taken from an earlier
        /// activity.
        /// </summary>
        public InArgument<object> PrinterDriverName_Item { get; set; }
        public string PrinterDriverName_ItemProp { get; set; }

        // Policy Specific
        public InArgument<bool> RemoveAssociatedPrinters { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        public RemovePrinterDriver()
        {
            // Display caption for the designer.
            this.DisplayName = "Remove Printer Driver";

            // set default to false if not populated
            RemoveAssociatedPrinters = false;
        }

        /// <summary>
        /// Verify required arguments are populated - if not then display error on design page.
        /// </summary>
        /// <param name="metadata"></param>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Must come first so the arguments are populated before validation.
            base.CacheMetadata(metadata);

            // Only the driver name is validated; RemoveAssociatedPrinters always has a value from
            // the constructor default.
            ValidateRequiredString(metadata, "PrinterDriverName", PrinterDriverName_DisplayArg);
        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters, properties, 
        /// and variables will be loaded into the runspace from dynamic options properties 
        /// (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            // Cleared on each run so earlier parameters do not carry over.
            m_dicRunParameters.Clear();

            //INPUT VARIABLES
            scriptArguments.Add(new ScriptArgument("PrinterDriverName", 
                PrinterDriverName_ItemProp, typeof(string),
                PrinterDriverName.Get(context),  PrinterDriverName.Direction.ToString(),  true));

            // Records the linked source of the driver name.
            AddLinkedOjbect("PrinterDriverName", PrinterDriverName_Item.Get(context));

            // OPTIONAL Argument for Automated execution of RemoveAssociatedPrinters
            scriptArguments.Add(new ScriptArgument("RemoveAssociatedPrinters", typeof(bool),
                RemoveAssociatedPrinters.Get(context), RemoveAssociatedPrinters.Direction.ToString(), 
                true));

            // create the return code as an output argument
            scriptArguments.Add(new ScriptArgument("Result", typeof(int),
                context, this.Result, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}
