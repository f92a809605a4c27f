/*
 * Workflow activity that takes a server, a database and a table name and exposes an ActionResult
 * collection. At design time, CacheMetadata requires display text for all three inputs. Execute
 * adds each input with its item property and matching linked object, then the Result and
 * ActionResult outputs. It then passes the list to ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace PolicyExecutor
{
    public sealed class SQLReorgTableIndexes : ScriptActivity
    {
        public SQLReorgTableIndexes()
        {
            DisplayName = "SQL Reorganize Table Indexes";
        }

        public InArgument<string> Server { get; set; }
        public string Server_DisplayArg { get; set; }
        public InArgument<object> Server_Item { get; set; }
        public string Server_ItemProp { get; set; }

        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }

        public InArgument<string> Table { get; set; }
        public string Table_DisplayArg { get; set; }
        public InArgument<object> Table_Item { get; set; }
        public string Table_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> ActionResult { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // All three names are required in the designer. A missing one produces a validation
            // error under the label given here.
            ValidateRequiredString(metadata, "Server", Server_DisplayArg);
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
            ValidateRequiredString(metadata, "Table", Table_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("Server", Server_ItemProp, typeof(string), Server.Get(context), Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", Server_Item.Get(context));
            lParms.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));
            // Table follows the same pattern as Server and Database: the value and item property
            // first, then the linked object under the same key.
            lParms.Add(new ScriptArgument("Table", Table_ItemProp, typeof(string), Table.Get(context), Table.Direction.ToString(), true));
            AddLinkedOjbect("Table", Table_Item.Get(context));

            // Result is added before ActionResult, and both are bound with the context rather than
            // read.
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            lParms.Add(new ScriptArgument("ActionResult", typeof(IEnumerable<object>), context, ActionResult, false));

            ExecuteDebug(lParms);
        }
    }

}
