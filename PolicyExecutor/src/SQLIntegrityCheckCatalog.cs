/*
 * Workflow activity that passes a server and a database name to the inherited ExecuteDebug call.
 * It binds two outputs: the integer Result and a list of objects in ActionResult. Design-time
 * validation requires display text for both inputs. In Execute, Result is added before
 * ActionResult, whereas every other activity here adds Result last.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class SQLIntegrityCheckCatalog : ScriptActivity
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
        /// ActionResult is typed IEnumerable&lt;object&gt;, so workflow code reading it receives
        /// untyped elements.
        /// </summary>
        public OutArgument<IEnumerable<object>> ActionResult { get; set; }

        public SQLIntegrityCheckCatalog()
        {
            DisplayName = "SQL Integrity CheckCatalog";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "Server", this.Server_DisplayArg);
            this.ValidateRequiredString(metadata, "Database", this.Database_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("Server", this.Server_ItemProp, typeof(string), this.Server.Get(context), this.Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", this.Server_Item.Get(context));
            iaa.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(string), this.Database.Get(context), this.Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", this.Database_Item.Get(context));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));
            // Unlike the collection output in GetFilePermissions, this one uses the plain
            // four-argument overload with no extra flag.
            iaa.Add(new ScriptArgument("ActionResult", typeof(IEnumerable<object>), context, this.ActionResult));

            this.ExecuteDebug(iaa);
        }
    }
}
