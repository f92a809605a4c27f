/*
 * Exposes a two-input script run as a workflow activity: a file name and a copy name, both strings
 * and both checked as required in CacheMetadata. Execute clears m_dicRunParameters, adds each
 * input paired with its item property and linked item, adds the Result output, then calls
 * ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class CopyFile : ScriptActivity
    {
        public CopyFile()
        {
            this.DisplayName = "Copy File";
        }

        public InArgument<string> FileName { get; set; }
        public string FileName_DisplayArg { get; set; }
        public InArgument<object> FileName_Item { get; set; }
        public string FileName_ItemProp { get; set; }

        public InArgument<string> CopyName { get; set; }
        public string CopyName_DisplayArg { get; set; }
        public InArgument<object> CopyName_Item { get; set; }
        public string CopyName_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "File Name", FileName_DisplayArg);
            ValidateRequiredString(metadata, "Copy Name", CopyName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgList = new List<ScriptArgument>();
            // Clearing here, before any AddLinkedOjbect call, keeps entries left by an earlier
            // execution of this same activity instance out of this run.
            m_dicRunParameters.Clear();
            lArgList.Add(new ScriptArgument("FileName", FileName_ItemProp, typeof(string), FileName.Get(context), FileName.Direction.ToString(), true));
            AddLinkedOjbect("FileName", FileName_Item.Get(context));
            lArgList.Add(new ScriptArgument("CopyName", CopyName_ItemProp, typeof(string), CopyName.Get(context), CopyName.Direction.ToString(), true));
            AddLinkedOjbect("CopyName", CopyName_Item.Get(context));
            // Result is added last, after both inputs, as an int output bound to the activity's
            // own Result through the context.
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            ExecuteDebug(lArgList);
        }
    }
}
