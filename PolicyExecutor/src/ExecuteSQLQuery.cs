/*
 * Workflow activity that collects connection settings and query text for a SQL query, sends them
 * to a script run and declares a ResultSet collection output. The constructor defaults IsLocal and
 * SqlAuthentication to true. CacheMetadata requires only Database. Execute clears the
 * run-parameter dictionary, then adds one ScriptArgument per input, registering each linked object
 * right after its argument. It decrypts the password before passing it on, adds the Result and
 * ResultSet outputs, and runs the list through ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class ExecuteSQLQuery : ScriptActivity
    {
        public ExecuteSQLQuery()
        {
            DisplayName = "Execute a SQL Query";

            // Both flags start as true. A workflow that leaves them unbound therefore sends true
            // for IsLocal and SqlAuthentication.
            IsLocal = true;
            SqlAuthentication = true;
        }
        
        /// <summary>
        /// Most inputs come as four members: the bound argument, a display string used by the
        /// required-value checks in CacheMetadata, an optional linked object, and a property name
        /// passed into ScriptArgument along with the value.
        /// </summary>
        public InArgument<string> User { get; set; }
        public string User_DisplayArg { get; set; }
        public InArgument<object> User_Item { get; set; }
        public string User_ItemProp { get; set; }
        /// <summary>
        /// Password has only the argument itself: no display string, no linked object and no item
        /// property, so it cannot be bound through an item.
        /// </summary>
        public InArgument<string> Password { get; set; }
        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }
        public InArgument<string> Server { get; set; }
        public string Server_DisplayArg { get; set; }
        public InArgument<object> Server_Item { get; set; }
        public string Server_ItemProp { get; set; }
        public InArgument<string> Protocol { get; set; }
        public string Protocol_DisplayArg { get; set; }
        public InArgument<object> Protocol_Item { get; set; }
        public string Protocol_ItemProp { get; set; }
        public InArgument<string> Pipe { get; set; }
        public string Pipe_DisplayArg { get; set; }
        public InArgument<object> Pipe_Item { get; set; }
        public string Pipe_ItemProp { get; set; }
        public InArgument<bool> IsLocal { get; set; }
        public string IsLocal_DisplayArg { get; set; }
        public InArgument<object> IsLocal_Item { get; set; }
        public string IsLocal_ItemProp { get; set; }
        public InArgument<bool> SqlAuthentication { get; set; }
        public string SqlAuthentication_DisplayArg { get; set; }
        public InArgument<object> SqlAuthentication_Item { get; set; }
        public string SqlAuthentication_ItemProp { get; set; }
        public InArgument<string> SQLQuery { get; set; }
        public string SQLQuery_DisplayArg { get; set; }
        public InArgument<object> SQLQuery_Item { get; set; }
        public string SQLQuery_ItemProp { get; set; }
        public InArgument<string> OutputDelimiter { get; set; }
        public string OutputDelimiter_DisplayArg { get; set; }
        public InArgument<object> OutputDelimiter_Item { get; set; }
        public string OutputDelimiter_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> ResultSet { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Database is the only input checked here. User, Server, SQLQuery and the rest can be
            // left empty at design time.
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();
            
            // Emptied before the AddLinkedOjbect calls below, so this run's linked objects are not
            // mixed with those from a previous execution.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("User", User_ItemProp, typeof(string), User.Get(context), User.Direction.ToString(), true));
            AddLinkedOjbect("User", User_Item.Get(context));
            // The stored value goes through EncryptUtil.Decrypt, and the decrypted result is what
            // goes into the argument list. Password uses the overload without an item property,
            // and no linked object is registered for it.
            scriptArgs.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(Password.Get(context)), Password.Direction.ToString(), true));
            scriptArgs.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Server", Server_ItemProp, typeof(string), Server.Get(context), Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", Server_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Protocol", Protocol_ItemProp, typeof(string), Protocol.Get(context), Protocol.Direction.ToString(), true));
            AddLinkedOjbect("Protocol", Protocol_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Pipe", Pipe_ItemProp, typeof(string), Pipe.Get(context), Pipe.Direction.ToString(), true));
            AddLinkedOjbect("Pipe", Pipe_Item.Get(context));
            // SqlAuthentication is added before IsLocal, the reverse of their declaration order.
            // Keep this order unless the consumer is known not to depend on position.
            scriptArgs.Add(new ScriptArgument("SqlAuthentication", SqlAuthentication_ItemProp, typeof(bool), SqlAuthentication.Get(context), SqlAuthentication.Direction.ToString(), true));
            AddLinkedOjbect("SqlAuthentication", SqlAuthentication_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("IsLocal", IsLocal_ItemProp, typeof(bool), IsLocal.Get(context), IsLocal.Direction.ToString(), true));
            AddLinkedOjbect("IsLocal", IsLocal_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("SQLQuery", SQLQuery_ItemProp, typeof(string), SQLQuery.Get(context), SQLQuery.Direction.ToString(), true));
            AddLinkedOjbect("SQLQuery", SQLQuery_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("OutputDelimiter", OutputDelimiter_ItemProp, typeof(string), OutputDelimiter.Get(context), OutputDelimiter.Direction.ToString(), true));
            AddLinkedOjbect("OutputDelimiter", OutputDelimiter_Item.Get(context));

            // Result and ResultSet are added last, after every input, using the output form that
            // takes the context and the OutArgument.
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            scriptArgs.Add(new ScriptArgument("ResultSet", typeof(System.Collections.Generic.IEnumerable<object>), context, ResultSet, false));
            
            ExecuteDebug(scriptArgs);

        }
    }
}
