/*
 * Sends one Folder path and its linked item into a script run. It binds two outputs, the int
 * Result and a string Conditional, before calling ExecuteDebug. Conditional is declared and
 * registered as a string, not a bool. CacheMetadata requires designer text for Folder.
 */
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class FolderExists : ScriptActivity
    {
        #region Constructor

        public FolderExists()
        {
            DisplayName = "Folder Exists";
        }

        #endregion Constructor

        #region Arguments

        /// <summary>
        /// Read with Get at run time. Its design-time text is the separate Folder_DisplayArg, which
        /// is what CacheMetadata checks.
        /// </summary>
        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
        public OutArgument<string> Conditional { get; set; }

        #endregion Arguments

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);


            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);

        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            psArgs.Add(new ScriptArgument("Folder", Folder_ItemProp, typeof(string), Folder.Get(context), Folder.Direction.ToString(), true));
            AddLinkedOjbect("Folder", Folder_Item.Get(context));

            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            psArgs.Add(new ScriptArgument("Conditional", typeof(string), context, Conditional, false));

            ExecuteDebug(psArgs);
        }

        #endregion Execute
    }
}
