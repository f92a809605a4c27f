/*
 * Workflow activity that passes a folder, a filter and a recurse flag to ExecuteDebug, and binds a
 * Files collection plus Result as outputs. CacheMetadata requires the folder and filter strings.
 * Execute reads each input from the context in a fixed order and records a linked item object for
 * each of the three inputs. Both outputs are added after all inputs.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class FileSearch : ScriptActivity
    {
        public FileSearch()
        {
            // Unlike some other activities, Recurse gets no default here, so it has to be bound in
            // the workflow before Recurse.Get runs.
            DisplayName = "File Search";
        }

        //Variables
        public InArgument<System.String> Folder { get; set; }
        public System.String Folder_DisplayArg { get; set; }
        public InArgument<System.Object> Folder_Item { get; set; }
        public System.String Folder_ItemProp { get; set; }

        public InArgument<System.String> Filter { get; set; }
        public System.String Filter_DisplayArg { get; set; }
        public InArgument<System.Object> Filter_Item { get; set; }
        /// <summary>
        /// Item property name for Filter, passed as the second ScriptArgument constructor argument.
        /// </summary>
        public System.String Filter_ItemProp { get; set; }

        public InArgument<System.Boolean> Recurse { get; set; }
        /// <summary>
        /// Linked item for Recurse, recorded under the name "Recurse" in Execute.
        /// </summary>
        public InArgument<System.Object> Recurse_Item { get; set; }

        //Outputs
        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> Files { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);
            // Recurse is not validated here; only the two string inputs are.
            ValidateRequiredString(metadata, "Filter", Filter_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // There is no m_dicRunParameters.Clear call at this point, so the run parameters are
            // left as they are before the arguments are added.
            List<ScriptArgument> Arguments = new List<ScriptArgument>();
           
            //Add arguments to list
            Arguments.Add(new ScriptArgument("Folder", Folder_ItemProp, typeof(System.String), Folder.Get(context), Folder.Direction.ToString(), true));
            AddLinkedOjbect("Folder", Folder_Item.Get(context));

            Arguments.Add(new ScriptArgument("Filter", Filter_ItemProp, typeof(System.String), Filter.Get(context), Filter.Direction.ToString(), true));
            AddLinkedOjbect("Filter", Filter_Item.Get(context));

            Arguments.Add(new ScriptArgument("Recurse", typeof(System.String), Recurse.Get(context), Recurse.Direction.ToString(), true));
            AddLinkedOjbect("Recurse", Recurse_Item.Get(context));

            // The Files output is declared as IEnumerable<object>, so results arrive as untyped
            // items.
            Arguments.Add(new ScriptArgument("Files", typeof(System.Collections.Generic.IEnumerable<System.Object>), context, Files, false));
            Arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(Arguments);
        }
    }
}
