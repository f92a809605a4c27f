/*
 * Defines a workflow activity that sends a server, a database and a table name to the
 * ScriptActivity base and returns an ActionResult collection alongside Result. All three inputs
 * follow the pattern of value, display text, linked item and item property, and CacheMetadata
 * checks all three when the workflow is validated. Execute clears the run parameters and adds each
 * input with its item property, registering its linked item under the same name. It then appends
 * the two outputs and calls ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{

    #region "Activity"

    public sealed class SQLIntegrityCheckDBTables : ScriptActivity
    {

        public SQLIntegrityCheckDBTables()
        {
            this.DisplayName = "SQL Integrity CheckDBTables";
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

        public InArgument<System.String> TableName { get; set; }

        public String TableName_DisplayArg { get; set; }

        public InArgument<System.Object> TableName_Item { get; set; }

        public String TableName_ItemProp { get; set; }

        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> ActionResult { get; set; }

        #endregion

        #region "Methods"

        /// <summary>
        /// Each check receives the argument name and the matching _DisplayArg string rather than
        /// the InArgument itself.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Server", Server_DisplayArg);
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
            ValidateRequiredString(metadata, "TableName", TableName_DisplayArg);


        }


        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            // Cleared at the start of each run so nothing stored in it by an earlier execution of
            // this instance is present when the new arguments are built.
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("Server", this.Server_ItemProp, typeof(System.String), this.Server.Get(context), this.Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", this.Server_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(System.String), this.Database.Get(context), this.Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", this.Database_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("TableName", this.TableName_ItemProp, typeof(System.String), this.TableName.Get(context), this.TableName.Direction.ToString(), true));
            AddLinkedOjbect("TableName", this.TableName_Item.Get(context));

            // Result is added before ActionResult here; both are outputs passed with the context
            // rather than as read values.
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result, false));
            ScriptlArguements.Add(new ScriptArgument("ActionResult", typeof(System.Collections.Generic.IEnumerable<System.Object>), context, this.ActionResult, false));

            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }

    #endregion


}
