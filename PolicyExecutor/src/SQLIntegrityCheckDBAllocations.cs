/*
 * Workflow activity that passes a SQL server name and a database name, both required, to the
 * inherited script runner. It exposes two outputs, an integer Result and an untyped sequence
 * ActionResult. CacheMetadata checks both display strings. Execute builds string ScriptArguments
 * for the inputs, links each item object under the input's name, appends the outputs and calls
 * ExecuteDebug.
 */
using System.Activities;


namespace PolicyExecutor 
{
    public sealed class SQLIntegrityCheckDBAllocations : ScriptActivity
    {
        public InArgument<string> Server { get; set; }
        public string Server_DisplayArg { get; set; }
        public InArgument<object> Server_Item { get; set; }
        public string Server_ItemProp { get; set; }
        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }
        /// <summary>
        /// Bound in Execute by passing the context, like Result, and added to the list after it.
        /// Its elements are plain objects.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<object>> ActionResult { get; set; }

        public SQLIntegrityCheckDBAllocations()
            : base()
        {
            this.DisplayName = "SQL Integrity CheckDBAllocations";
        }
        
        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            
            ValidateRequiredString(metadata, @"Server", this.Server_DisplayArg);

            ValidateRequiredString(metadata, @"Database", this.Database_DisplayArg);

        }

        protected override void Execute(NativeActivityContext context)
        {
            System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
            // Clears the shared base run-parameter dictionary before this run's linked objects are
            // added.
            base.m_dicRunParameters.Clear();

            // Some custom activities have their own script code that does not use Directory Search - the best ScriptArgument is of type string
            lstArgs.Add(new ScriptArgument("Server", this.Server_ItemProp, typeof(string), this.Server.Get(context), this.Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", this.Server_Item.Get(context));

            lstArgs.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(string), this.Database.Get(context), this.Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", this.Database_Item.Get(context));

            // Some custom activities have their own script code that needs to return a value
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            lstArgs.Add(new ScriptArgument("ActionResult", typeof(System.Collections.Generic.IEnumerable<object>), context, this.ActionResult));

            // The list handed to ExecuteDebug holds Server, Database, Result and ActionResult, in
            // that order.
            ExecuteDebug(lstArgs);
        }
    }
}
