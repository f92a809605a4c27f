/*
 * Passes a folder name and a destination to the inherited script runner and returns only the
 * integer Result. Both values need display text at validation. At run time each is read from the
 * context with its item-property name, its linked item is recorded under the same key, and the
 * list goes to ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class CopyFolder : ScriptActivity
    {
        public CopyFolder()
        {
            this.DisplayName = "Copy Folder";
        }

		public InArgument<string> FolderName { get; set; }
        public string FolderName_DisplayArg { get; set; }
        public InArgument<object> FolderName_Item { get; set; }
        public string FolderName_ItemProp { get; set; }

        public InArgument<string> Destination { get; set; }
        public string Destination_DisplayArg { get; set; }
        public InArgument<object> Destination_Item { get; set; }
        public string Destination_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // The first argument is a label and differs from the script parameter name used in
            // Execute, for example "Folder Name" here and "FolderName" there.
            ValidateRequiredString(metadata, "Folder Name", FolderName_DisplayArg);
            ValidateRequiredString(metadata, "Destination", Destination_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            // Clearing before the first AddLinkedOjbect keeps linked items from a previous run out
            // of this one.
            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("FolderName", FolderName_ItemProp, typeof(string), FolderName.Get(context), FolderName.Direction.ToString(), true));
            AddLinkedOjbect("FolderName", FolderName_Item.Get(context));

            inputParameters.Add(new ScriptArgument("Destination", Destination_ItemProp, typeof(string), Destination.Get(context), Destination.Direction.ToString(), true));
            AddLinkedOjbect("Destination", Destination_Item.Get(context));

            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            ExecuteDebug(inputParameters);
        }
    }
}
