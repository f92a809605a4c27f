/*
 * Defines an activity that reports a folder's modification date. It validates the Folder display
 * argument at metadata time, then at run time sends the folder path with its linked item, a
 * DateTime output named Date and the integer Result output to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class FolderModificationDate : ScriptActivity
    {
        // Define an activity input arguments
        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<Object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }

        public OutArgument<DateTime> Date { get; set; }

        public FolderModificationDate()
        {
            this.DisplayName = "Folder Modification Date";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", this.Folder_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            // Empties the inherited m_dicRunParameters before this run adds entries, so nothing
            // from an earlier Execute on the same instance carries over.
            m_dicRunParameters.Clear();
            
            lstArgs.Add(new ScriptArgument("Folder",
            this.Folder_ItemProp, typeof(string),
                Folder.Get(context),
                Folder.Direction.ToString(), true));
            // The item is linked under Folder, the same name used for the ScriptArgument just
            // added.
            this.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));

            // Output parameters
            lstArgs.Add(new ScriptArgument("Date",
                typeof(System.DateTime),
                context,
                Date,
                false));

            // Date is declared to the runner as System.DateTime, matching its OutArgument type,
            // while Result is Int32.
            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            ExecuteDebug(lstArgs);
        }
    }
}
