/*
 * Passes a database name and a domain controller name, with their linked items, to a script and
 * binds three outputs: OutPut_64, FreeSpace and Result. The run goes through Execute64bit with no
 * runspace type and text output. It only runs when OSDetection reports the current process as
 * 64-bit; otherwise Execute returns after building the list. CacheMetadata requires designer text
 * for both inputs.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PolicyExecutor.ExecutionEngineEnums;
using PolicyExecutor.Utils;

namespace PolicyExecutor
{
    /// <summary>
    /// Get Exchange 2010 Database free space
    /// </summary>
    public sealed class Exchange2010DatabaseFreeSpace : ScriptActivity
    {
        #region Arguments

        public InArgument<String> Database { get; set; }
        public String Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public String Database_ItemProp { get; set; }
        public InArgument<String> DomainController { get; set; }
        public String DomainController_DisplayArg { get; set; }
        public InArgument<object> DomainController_Item { get; set; }
        public String DomainController_ItemProp { get; set; }
        public OutArgument<String> FreeSpace { get; set; }
        public OutArgument<String> OutPut_64 { get; set; }

        #endregion Arguments
        #region Constructor

        public Exchange2010DatabaseFreeSpace()
        {
            DisplayName = "Exchange 2010 Database Free Space";
        }

        #endregion Constructor

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
            ValidateRequiredString(metadata, "DomainController", DomainController_DisplayArg);
        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            psArgs.Add(new ScriptArgument("Database", Database_ItemProp, typeof(String), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));
            psArgs.Add(new ScriptArgument("DomainController", DomainController_ItemProp, typeof(String), DomainController.Get(context), DomainController.Direction.ToString(), true));
            AddLinkedOjbect("DomainController", DomainController_Item.Get(context));
            // OutPut_64 and FreeSpace are both registered as String outputs. They are handed to
            // Execute64bit with OutputType.Text rather than to ExecuteDebug.
            psArgs.Add(new ScriptArgument("OutPut_64", typeof(String), context, OutPut_64, false));
            psArgs.Add(new ScriptArgument("FreeSpace", typeof(String), context, FreeSpace, false));
            psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
            // There is no else branch. When the check is false, no script starts, and this method
            // assigns none of FreeSpace, OutPut_64 or Result.
            if (OSDetection.Is64BitProc(Process.GetCurrentProcess()))
                Execute64bit(psArgs, RunspaceType.rtNone, OutputType.Text);
        }

        #endregion Execute
    }
}
