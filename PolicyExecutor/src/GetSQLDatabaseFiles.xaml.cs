/*
 * Workflow activity that takes a server and a database name and exposes a DataBaseFiles
 * collection. CacheMetadata requires display text for both inputs. Execute adds each input with
 * its item property and linked object, then the Result and DataBaseFiles outputs. It then hands
 * the list to ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace PolicyExecutor
{
    public sealed class GetSQLDatabaseFiles : ScriptActivity
    {
        public GetSQLDatabaseFiles()
        {
            DisplayName = "Get SQL Database Files";
        }

        public InArgument<string> Server { get; set; }
        public string Server_DisplayArg { get; set; }
        public InArgument<object> Server_Item { get; set; }
        public string Server_ItemProp { get; set; }

        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> DataBaseFiles { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Both checks use the designer display text. The labels passed here, Server and
            // Database, name the fields in any validation message.
            ValidateRequiredString(metadata, "Server", Server_DisplayArg);
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // Each input is followed by AddLinkedOjbect under the same name, so the argument and
            // its linked object share a key.
            lParms.Add(new ScriptArgument("Server", Server_ItemProp, typeof(string), Server.Get(context), Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", Server_Item.Get(context));
            lParms.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));

            // Result is added before DataBaseFiles here, which is the reverse of the order used in
            // GetLocalUsers.
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            lParms.Add(new ScriptArgument("DataBaseFiles", typeof(IEnumerable<object>), context, DataBaseFiles, false));

            ExecuteDebug(lParms);
        }
    }
}
