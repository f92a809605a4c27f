/*
 * Defines a workflow activity that collects a folder path, a computer name and a recurse flag as
 * named script arguments, adds an int Result binding, and passes the list to the base class's
 * ExecuteDebug. CacheMetadata rejects designs where the Folder or Computer designer text is empty.
 * Execute then builds the argument list in a fixed order, pairing each string input with whatever
 * object is bound to its _Item companion.
 */
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    public sealed class CompressFolder : ScriptActivity
    {
        public CompressFolder()
        {
            this.DisplayName = "Compress Folder";
            // Recurse starts as a literal true, so a newly placed activity recurses unless the
            // designer changes it. It is never checked as required.
            Recurse = true;
        }
        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public InArgument<bool> Recurse { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg); //Required Argument
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg); //Required Argument
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            // Emptied before the list is built so each execution starts from an empty
            // m_dicRunParameters.
            m_dicRunParameters.Clear();

            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("Folder", this.Folder_ItemProp, typeof(string), Folder.Get(context), this.Folder.Direction.ToString(), true));
            base.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));
            ExecuteParams.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), Computer.Get(context), this.Computer.Direction.ToString(), true));
            base.AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
            //Direction is in
            ExecuteParams.Add(new ScriptArgument("Recurse", typeof(string), Recurse.Get(context), this.Recurse.Direction.ToString(), true));

            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }
    }
}
