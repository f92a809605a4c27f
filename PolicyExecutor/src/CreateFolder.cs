/*
 * Workflow activity that hands a folder path to a script run by the ScriptActivity base and gets
 * back FolderInfo and Result. Execute clears the run parameters and builds the argument list in a
 * fixed order: the Folder input, then its linked object, then the FolderInfo and Result outputs.
 * It then passes the list to ExecuteDebug. CacheMetadata adds a required-value check on the
 * designer text.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class CreateFolder : ScriptActivity
    {
        #region Constructor
        public CreateFolder()
        {
            DisplayName = "Create Folder";
        }
        #endregion

        #region Activity Properties
		[RequiredArgumentAttribute()]
		public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
        public OutArgument<string> FolderInfo { get; set; }
        public OutArgument<object> FolderInfo_Item { get; set; }
        #endregion

        #region Code Activity Methods
        // CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Validates Folder_DisplayArg, the text entered in the designer, rather than the
            // Folder argument's runtime value.
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);
        }

        // The NativeActivityContext captures the execution context for an instance of NativeActivity.
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputs = new List<ScriptArgument>();
            // Cleared before any argument or linked object is added, so nothing from a previous
            // Execute on this instance remains.
            m_dicRunParameters.Clear();

            inputs.Add(new ScriptArgument("Folder", this.Folder_ItemProp, typeof(string), Folder.Get(context), this.Folder.Direction.ToString(), true));
            // The linked object is registered under the same name, "Folder", as the input argument
            // above, so the two can be paired by name.
            this.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));
            inputs.Add(new ScriptArgument("FolderInfo", typeof(string), context, FolderInfo, false));
            inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(inputs);
        }
        #endregion


    }
}
