using System.Activities;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    /// <summary>
    /// Compresses one file on a given computer. Both File and Computer are required at design time.
    /// </summary>
    public sealed class CompressFile : ScriptActivity
    {
        public InArgument<string> File { get; set; }
        public string File_DisplayArg { get; set; }
        public InArgument<object> File_Item { get; set; }
        public string File_ItemProp { get; set; }
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public CompressFile()
            : base()
        {
            this.DisplayName = "Compress File";
        }

        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, @"File", this.File_DisplayArg);

            ValidateRequiredString(metadata, @"Computer", this.Computer_DisplayArg);
        }


        protected override void Execute(NativeActivityContext context)
        {
            System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
            // Clear the run parameters before collecting arguments, so this run starts without
            // earlier entries.
            base.m_dicRunParameters.Clear();

            // Some custom activities have their own script code that does not use Directory Search - the best ScriptArgument is of type string
            lstArgs.Add(new ScriptArgument("File", this.File_ItemProp, typeof(string), this.File.Get(context), this.File.Direction.ToString(), true));
            AddLinkedOjbect("File", this.File_Item.Get(context));

            // Computer is passed after File, and each value's linked object is stored under the
            // same name as its argument.
            lstArgs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

            // Some custom activities have their own script code that needs to return a value
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            // Result is the only output. The script reports success or failure through it alone.
            ExecuteDebug(lstArgs);
        }
    }
}
