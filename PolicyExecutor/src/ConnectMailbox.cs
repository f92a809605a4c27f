/*
 * Hands three mailbox inputs to the inherited script runner and collects three outputs. Validation
 * requires display text for Database and Identity only, so User may be left empty. Execute
 * rebuilds the argument list on every run. Each input is read from the context together with its
 * item-property name, and its linked item is recorded under the same name. The output arguments
 * are added after all inputs, and the list then goes to Execute64bit.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class ConnectMailbox : ScriptActivity
    {
        public ConnectMailbox()
        {
            this.DisplayName = "Connect Mailbox";
        }

        public InArgument<string> Identity { get; set; }
        public string Identity_DisplayArg { get; set; }
        public InArgument<object> Identity_Item { get; set; }
        public string Identity_ItemProp { get; set; }

        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }

        public InArgument<string> User { get; set; }
        public string User_DisplayArg { get; set; }
        public InArgument<object> User_Item { get; set; }
        public string User_ItemProp { get; set; }

        public OutArgument<string> OutPut_64 { get; set; }

        public OutArgument<string> ResultString { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
            ValidateRequiredString(metadata, "Identity", Identity_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("Identity", Identity_ItemProp, typeof(string), Identity.Get(context), Identity.Direction.ToString(), true));
            AddLinkedOjbect("Identity", Identity_Item.Get(context));

            inputParameters.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));

            inputParameters.Add(new ScriptArgument("User", User_ItemProp, typeof(string), User.Get(context), User.Direction.ToString(), true));
            AddLinkedOjbect("User", User_Item.Get(context));

            // Outputs are passed with the context and the OutArgument itself rather than a value;
            // OutPut_64, ResultString and Result are all added this way.
            inputParameters.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));

            inputParameters.Add(new ScriptArgument("ResultString", typeof(string), context, ResultString));

            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            // Unlike the activities that call ExecuteDebug, this one runs through Execute64bit
            // with runspace type rtNone and XML output.
            Execute64bit(inputParameters, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}
