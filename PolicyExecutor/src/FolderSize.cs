using System.Activities;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    /// <summary>
    /// Measures a file or folder. Only Folder is required. Recurse and Force have defaults set in
    /// the constructor.
    /// </summary>
    public sealed class FolderSize : ScriptActivity
    {
        public FolderSize()
            : base()
        {
            this.DisplayName = "File/Folder Size";
            this.Recurse = true; //default to true instead of PowerShell's default of false
            this.Force = true;    //default to true instead of PowerShell's default of false
        }

        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
        public InArgument<bool> Recurse { get; set; }
        /// <summary>
        /// Force reaches the script under the name "Hidden", so a script reading a Force parameter
        /// never receives this value.
        /// </summary>
        public InArgument<bool> Force { get; set; }
        public OutArgument<double> SizeInfo { get; set; }
        public OutArgument<double> FileCount { get; set; }

        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Recurse and Force need no check because the constructor always gives them a value.
            ValidateRequiredString(metadata, @"Folder", this.Folder_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
            base.m_dicRunParameters.Clear();

            // Some custom activities have their own script code that does not use Directory Search - the best ScriptArgument is of type string
            lstArgs.Add(new ScriptArgument("Folder", this.Folder_ItemProp, typeof(string), this.Folder.Get(context), this.Folder.Direction.ToString(), true));
            AddLinkedOjbect("Folder", this.Folder_Item.Get(context));

            // Some custom activities have their own script code that needs to return a value
            lstArgs.Add(new ScriptArgument("Recurse", typeof(string), this.Recurse.Get(context), this.Recurse.Direction.ToString(), true));
            // Renamed on purpose. The script sees this flag as Hidden.
            lstArgs.Add(new ScriptArgument("Hidden", typeof(string), this.Force.Get(context), this.Force.Direction.ToString(), true));
            
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            // Size and file count are written back by the script through the context, in addition
            // to Result.
            lstArgs.Add(new ScriptArgument("SizeInfo", typeof(int), context, this.SizeInfo));
            lstArgs.Add(new ScriptArgument("FileCount", typeof(int), context, this.FileCount));

            ExecuteDebug(lstArgs);
        }
    }
}
