/*
 * Passes a Computer name and its linked item into a script run. It binds two outputs,
 * ConnectionResults as a sequence of objects and Result as an int, and then calls ExecuteDebug.
 * Unlike most activities here, it neither sets a DisplayName nor overrides CacheMetadata, so no
 * designer text for Computer is required.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class ConnectionObjects : ScriptActivity
    {
        public ConnectionObjects()
        {
        }

        #region Arguments

        public InArgument<String> Computer
        { get; set; }

        public String Computer_DisplayArg
        { get; set; }

        public InArgument<object> Computer_Item
        { get; set; }
        public String Computer_ItemProp
        { get; set; }

        /// <summary>
        /// Declared as IEnumerable&lt;object&gt; and registered with that same type on its
        /// ScriptArgument in Execute.
        /// </summary>
        public OutArgument<IEnumerable<object>> ConnectionResults { get; set; }
        #endregion Arguments

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            psArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(String), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            psArgs.Add(new ScriptArgument("ConnectionResults", typeof(IEnumerable<object>), context, ConnectionResults, false));
            psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
            ExecuteDebug(psArgs);
        }

        #endregion Execute
    }
}
