/*
 * Workflow activity that takes a computer name and an optional instance name and exposes a
 * DatabaseList collection. At design time, CacheMetadata requires only the computer's display
 * text. Execute adds both inputs with their item properties and linked objects, then the Result
 * and DatabaseList outputs, and calls ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class ListSQLDatabases : ScriptActivity
    {
        public ListSQLDatabases()
        {
            DisplayName = "List SQL Databases";
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<string> InstanceName { get; set; }
        public string InstanceName_DisplayArg { get; set; }
        public InArgument<object> InstanceName_Item { get; set; }
        public string InstanceName_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> DatabaseList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Computer is checked, so InstanceName may be left empty in the designer without
            // a validation error.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            // InstanceName is still added even when unset, so an unset InstanceName reaches
            // ExecuteDebug as its default value rather than being omitted.
            lParms.Add(new ScriptArgument("InstanceName", InstanceName_ItemProp, typeof(string), InstanceName.Get(context), InstanceName.Direction.ToString(), true));
            AddLinkedOjbect("InstanceName", InstanceName_Item.Get(context));

            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // DatabaseList is bound as an output with the context, and Result is added before it.
            lParms.Add(new ScriptArgument("DatabaseList", typeof(IEnumerable<object>), context, DatabaseList, false));

            ExecuteDebug(lParms);
        }

    }
}
