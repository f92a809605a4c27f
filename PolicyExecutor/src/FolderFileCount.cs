/*
 * Defines an activity that counts files in a folder. It takes a folder path, a filter string and a
 * recurse flag, and returns FileCount plus the integer Result. CacheMetadata requires display
 * values for Folder and Filter only. Execute adds each input followed by its linked item, then the
 * two outputs, and runs the list through ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class FolderFileCount : ScriptActivity
    {
        // Input Parameters
        public InArgument<String>Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<Object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
        /// <summary>
        /// Filter follows the same four-part pattern as Folder: the value, a display string checked
        /// in CacheMetadata, an item object linked by name, and an item-property string carried in
        /// the ScriptArgument.
        /// </summary>
        public InArgument<string> Filter { get; set; }
        public string Filter_DisplayArg { get; set; }
        public InArgument<Object> Filter_Item { get; set; }
        public string Filter_ItemProp { get; set; }

        /// <summary>
        /// Recurse has no display or item-property companion, so it is not validated and uses the
        /// ScriptArgument overload without an item-property string.
        /// </summary>
        public InArgument<Boolean> Recurse { get; set; }
        public InArgument<Object> Recurse_Item { get; set; }

        // Output parameters
        public OutArgument<Double> FileCount { get; set; }

        public FolderFileCount()
        {
            this.DisplayName = "Folder File Count";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", this.Folder_DisplayArg);
            ValidateRequiredString(metadata, "Filter", this.Filter_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            
            lstArgs.Add(new ScriptArgument("Folder",
                Folder_ItemProp,
                typeof(System.String),
                Folder.Get(context),
                Folder.Direction.ToString(),
                true));
            this.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));
            this.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));
            
            // Filter is added after Folder, so the list order is Folder, Filter, Recurse,
            // FileCount, Result.
            lstArgs.Add(new ScriptArgument("Filter",
                this.Filter_ItemProp,
                typeof(System.String),
                Filter.Get(context),
                Filter.Direction.ToString(),
                true));
            this.AddLinkedOjbect("Filter", this.Filter_Item.Get(context));
                        
            lstArgs.Add(new ScriptArgument("Recurse",
                typeof(System.String),
                Recurse.Get(context),
                Recurse.Direction.ToString(),
                true));
            this.AddLinkedOjbect("Recurse", this.Recurse_Item.Get(context));

            // Output parameters
            lstArgs.Add(new ScriptArgument("FileCount",
                typeof(System.Int32),
                context,
                FileCount,
                false));

            // Like FileCount, Result is bound through the context and its OutArgument, so the
            // runner receives the output slot, not a value.
            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // Only the debug runner is called; this activity has no RunAsType switch like the one
            // in AddPrinterDriver.
            ExecuteDebug(lstArgs);
        }
    }
}
