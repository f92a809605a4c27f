/*
 * Workflow activity that forwards a server, a database and an optional table to the inherited
 * script run, and binds the returned IndexDefragList collection and the integer Result. Each input
 * comes as a set of four members: the bound argument, its display text, a lookup item and an item
 * property name. CacheMetadata requires display text only for Server and Database, so Table may be
 * left blank.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Activities.Statements;
using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom;
using System.ComponentModel;
using PolicyExecutor;



namespace PolicyExecutor
{
    public sealed class SQLDatabaseDefragmentationLevel : ScriptActivity
    {
        public SQLDatabaseDefragmentationLevel()
        {
            this.DisplayName = "SQL Database Defragmentation Level";
        }

        public InArgument<string> Server { get; set; }
        public string Server_DisplayArg { get; set; }
        public InArgument<object> Server_Item { get; set; } //For Look up Item Types
        public string Server_ItemProp { get; set; }
        
        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; } //For Look up Item Types
        public string Database_ItemProp { get; set; }
        
        /// <summary>
        /// Table gets no design-time validation, matching the false flag given to its
        /// ScriptArgument where Server and Database pass true.
        /// </summary>
        public InArgument<string> Table { get; set; }
        public string Table_DisplayArg { get; set; }
        public InArgument<object> Table_Item { get; set; } //For Look up Item Types
        public string Table_ItemProp { get; set; }
        
        /// <summary>
        /// Typed as a sequence of plain objects, so consumers must cast each element.
        /// </summary>
        public OutArgument<IEnumerable<object>> IndexDefragList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "Server", Server_DisplayArg);
            this.ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> args = new List<ScriptArgument>();

            // Emptied before the three AddLinkedOjbect calls so a second run does not hit
            // duplicate keys; null items are skipped, so the dictionary ends up with zero to three
            // entries.
            m_dicRunParameters.Clear();
            args.Add(new ScriptArgument("Server", this.Server_ItemProp, typeof(string), Server.Get(context), this.Server.Direction.ToString(), true));
            AddLinkedOjbect("Server",this.Server_Item.Get(context) );
            args.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(string), Database.Get(context), this.Database.Direction.ToString(), true));
            AddLinkedOjbect("Database",this.Database_Item.Get(context) );
            args.Add(new ScriptArgument("Table", this.Table_ItemProp, typeof(string), Table.Get(context), this.Table.Direction.ToString(), false));
            AddLinkedOjbect("Table",this.Table_Item.Get(context) );
            args.Add(new ScriptArgument("IndexDefragList", typeof(IEnumerable<object>), context, this.IndexDefragList));
            args.Add(new ScriptArgument("Result", typeof(Int32), context, this.Result));

            ExecuteDebug(args);

        }
    }


}
