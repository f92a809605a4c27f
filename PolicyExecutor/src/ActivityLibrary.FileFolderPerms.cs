/*
 * Exposes a script run as a workflow activity with two inputs, a folder string and a recurse flag,
 * plus the integer Result. CacheMetadata requires a display value for the folder at design time.
 * Execute then clears the shared run-parameter map and adds each input with its linked item in a
 * fixed order. It appends Result last and hands the list to ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class DeleteFolder : ScriptActivity
    {
        public DeleteFolder()
        {
            this.DisplayName = "Delete Folder";
            // Recurse starts as true through the implicit conversion of a literal to
            // InArgument<bool>, so a workflow that never sets it still passes true.
            Recurse = true;
        }

        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }

        public InArgument<bool> Recurse { get; set; }
        public InArgument<object> Recurse_Item { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgList = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lArgList.Add(new ScriptArgument("Folder", Folder_ItemProp, typeof(string), Folder.Get(context), Folder.Direction.ToString(), true));
            AddLinkedOjbect("Folder", Folder_Item.Get(context));
            lArgList.Add(new ScriptArgument("Recurse", typeof(string), Recurse.Get(context), Recurse.Direction.ToString(), true));
            AddLinkedOjbect("Recurse", Recurse_Item.Get(context));
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            ExecuteDebug(lArgList);
        }
    }
}
