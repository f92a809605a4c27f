/*
 * Workflow activity with three boolean switches for kinds of temporary data. Each switch has
 * designer display text, a linked object and an item property name next to it. Execute reads each
 * switch from the workflow context and wraps it in a ScriptArgument with its item property name
 * and direction. It registers the matching linked object under the same name, adds a Result entry,
 * and passes the whole list to the inherited ExecuteDebug. The inherited parameter dictionary is
 * emptied before anything is registered.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class DeleteTemporaryFiles : ScriptActivity
    {
        public DeleteTemporaryFiles()
		{
            DisplayName = "Delete Temporary Files";

            // All three switches start as true, so a new instance passes true for each one unless
            // the user changes it.
            DeleteTempFiles = true;
            DeleteTempInternetFiles = true;
            DeleteCookies = true;
		}

        public InArgument<bool> DeleteTempFiles { get; set; }
        public string DeleteTempFiles_DisplayArg { get; set; }
        public InArgument<object> DeleteTempFiles_Item { get; set; }
        public string DeleteTempFiles_ItemProp { get; set; }

        public InArgument<bool> DeleteTempInternetFiles { get; set; }
        public string DeleteTempInternetFiles_DisplayArg { get; set; }
        public InArgument<object> DeleteTempInternetFiles_Item { get; set; }
        public string DeleteTempInternetFiles_ItemProp { get; set; }

        public InArgument<bool> DeleteCookies { get; set; }
        public string DeleteCookies_DisplayArg { get; set; }
        public InArgument<object> DeleteCookies_Item { get; set; }
        public string DeleteCookies_ItemProp { get; set; }

        /// <summary>
        /// Adds no checks beyond the base class, because every switch already has a value from the
        /// constructor.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            // Emptied before the AddLinkedOjbect calls below, so this run starts from an empty
            // dictionary.
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("DeleteTempFiles", DeleteTempFiles_ItemProp, typeof(bool), DeleteTempFiles.Get(context), DeleteTempFiles.Direction.ToString(), true));
            // The linked object is registered under the same name as the argument it belongs to,
            // here DeleteTempFiles.
            AddLinkedOjbect("DeleteTempFiles", DeleteTempFiles_Item.Get(context));
            lParms.Add(new ScriptArgument("DeleteTempInternetFiles", DeleteTempInternetFiles_ItemProp, typeof(bool), DeleteTempInternetFiles.Get(context), DeleteTempInternetFiles.Direction.ToString(), true));
            AddLinkedOjbect("DeleteTempInternetFiles", DeleteTempInternetFiles_Item.Get(context));
            lParms.Add(new ScriptArgument("DeleteCookies", DeleteCookies_ItemProp, typeof(bool), DeleteCookies.Get(context), DeleteCookies.Direction.ToString(), true));
            AddLinkedOjbect("DeleteCookies", DeleteCookies_Item.Get(context));
            // Output entries carry the context and the OutArgument instead of a read value, unlike
            // the input entries above.
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(lParms);
        }
    }
}
