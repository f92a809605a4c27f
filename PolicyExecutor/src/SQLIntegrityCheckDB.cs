/*
 * Runs a SQL integrity check on one database. Server and Database must both have designer text.
 * Each value is passed with its item property, and its item object is linked under the argument
 * name. Results come back through ActionResult and the integer Result.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class SQLIntegrityCheckDB : ScriptActivity
    {
        public SQLIntegrityCheckDB()
        {
            this.DisplayName = "SQL Integrity CheckDB";
        }
        public InArgument<string> Server { get; set; }
		public string Server_DisplayArg{ get; set; }
		public InArgument<object> Server_Item { get; set; }
		public string Server_ItemProp { get; set; }

		public InArgument<string> Database { get; set; }
		public string Database_DisplayArg{ get; set; }
		public InArgument<object> Database_Item { get; set; }
		public string Database_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> ActionResult { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Two independent checks, so an activity missing both names reports two validation
            // errors.
            ValidateRequiredString(metadata, "Server", Server_DisplayArg);
			ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }
        
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
			// Server and Database are each linked under their own key, so one run can carry two
			// separate linked items.
			objArgs.Add(new ScriptArgument("Server", Server_ItemProp, typeof(string), Server.Get(context), Server.Direction.ToString(), true));
			this.AddLinkedOjbect("Server", Server_Item.Get(context));
			objArgs.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
			this.AddLinkedOjbect("Database", Database_Item.Get(context));
			objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            // ActionResult is a sequence of objects, so the check's output can hold several rows
            // or messages.
            objArgs.Add(new ScriptArgument("ActionResult", typeof(IEnumerable<object>), context, ActionResult));
            this.ExecuteDebug(objArgs);
        }
    }
}
