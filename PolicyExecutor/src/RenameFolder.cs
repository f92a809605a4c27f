/*
 * Workflow activity that passes a folder and a new name to the inherited ExecuteDebug call, with
 * the integer Result as its only output. Both inputs need display text at design time. At run
 * time, each is read from the context and paired with its linked _Item object.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class RenameFolder : ScriptActivity
    {
        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }

        public InArgument<string> NewName { get; set; }
        public string NewName_DisplayArg { get; set; }
        public InArgument<object> NewName_Item { get; set; }
        public string NewName_ItemProp { get; set; }

        public RenameFolder()
        {
            DisplayName = "Rename Folder";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The checks use the _DisplayArg strings; the Folder and NewName bindings themselves
            // are not inspected here.
            this.ValidateRequiredString(metadata, "Folder", this.Folder_DisplayArg);
            this.ValidateRequiredString(metadata, "NewName", this.NewName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            // m_dicRunParameters is emptied before any entry is built, so nothing a previous
            // Execute of this instance left there carries into this run.
            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("Folder", this.Folder_ItemProp, typeof(string), this.Folder.Get(context), this.Folder.Direction.ToString(), true));
            this.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));
            iaa.Add(new ScriptArgument("NewName", this.NewName_ItemProp, typeof(string), this.NewName.Get(context), this.NewName.Direction.ToString(), true));
            this.AddLinkedOjbect("NewName", this.NewName_Item.Get(context));
            // No other outputs are declared, so Result is the only value this activity binds back
            // to the workflow.
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            this.ExecuteDebug(iaa);
        }
    }
}
