/*
 * Defines a workflow activity that sends a server, a database and a table to the ScriptActivity
 * base, with an ActionResult collection and Result as outputs. It has the same shape as the
 * integrity check activity, but the table input is named Table, and that name is what validation
 * and the argument list use. CacheMetadata checks all three inputs. Execute builds the list in the
 * order Server, Database, Table, Result, ActionResult, registers each linked item under its
 * argument's name, and hands the list to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{

    #region "Activity"

    public sealed class SQLRebuildTableIndexes : ScriptActivity
    {

        public SQLRebuildTableIndexes()
        {
            this.DisplayName = "SQL Rebuild Table Indexes";
        }


        #region "Arguments"

        public InArgument<System.String> Server { get; set; }

        public String Server_DisplayArg { get; set; }

        public InArgument<System.Object> Server_Item { get; set; }

        public String Server_ItemProp { get; set; }

        public InArgument<System.String> Database { get; set; }

        public String Database_DisplayArg { get; set; }

        public InArgument<System.Object> Database_Item { get; set; }

        public String Database_ItemProp { get; set; }

        public InArgument<System.String> Table { get; set; }

        public String Table_DisplayArg { get; set; }

        public InArgument<System.Object> Table_Item { get; set; }

        public String Table_ItemProp { get; set; }

        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> ActionResult { get; set; }

        #endregion

        #region "Methods"

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The names given here are the same ones Execute uses for the ScriptArguments.
            ValidateRequiredString(metadata, "Server", Server_DisplayArg);
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
            ValidateRequiredString(metadata, "Table", Table_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            // Emptied before the list is built, so each execution of this instance begins with no
            // run parameters left from a previous one.
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("Server", this.Server_ItemProp, typeof(System.String),  this.Server.Get(context), this.Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", this.Server_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(System.String),  this.Database.Get(context), this.Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", this.Database_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("Table", this.Table_ItemProp, typeof(System.String),  this.Table.Get(context), this.Table.Direction.ToString(), true));
            // Table_Item is registered under "Table", the key its ScriptArgument also uses.
            AddLinkedOjbect("Table", this.Table_Item.Get(context));

            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));
            ScriptlArguements.Add(new ScriptArgument("ActionResult", typeof(System.Collections.Generic.IEnumerable<System.Object>),  context, this.ActionResult, false));

            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }

    #endregion


}
