/*
 * Exposes a script run that takes one required folder string and returns a DateTime output plus
 * the integer Result. Execute clears m_dicRunParameters, adds the folder with its item property
 * and registers its linked item. It then binds Date and Result through the context and calls
 * ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class FolderCreationDate : ScriptActivity
    {
        public FolderCreationDate()
        {
            this.DisplayName = "Folder Creation Date";
        }

        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }

        public OutArgument<System.DateTime> Date { get; set; }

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
            // Date is declared to the executor as System.DateTime, matching its OutArgument type,
            // and is bound before Result.
            lArgList.Add(new ScriptArgument("Date", typeof(System.DateTime), context, Date));
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            ExecuteDebug(lArgList);
        }
    }
}
