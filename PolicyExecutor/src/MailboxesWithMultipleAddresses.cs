/*
 * Sends a Database value to the inherited script runner through Execute64bit, with runspace type
 * rtNone and XML output. It receives the Mailboxes collection, OutPut_64 and the integer Result.
 */
using System.Activities;
using System.Collections;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class MailboxesWithMultipleAddresses : ScriptActivity
    {
        public MailboxesWithMultipleAddresses()
        {
            this.DisplayName = "Mailboxes With Multiple Addresses";
        }

        public InArgument<string> Database { get; set; }
        public string Database_DisplayArg { get; set; }
        public InArgument<object> Database_Item { get; set; }
        public string Database_ItemProp { get; set; }

        public OutArgument<string> OutPut_64 { get; set; }

        public OutArgument<IEnumerable<object>> Mailboxes { get; set; }

        /// <summary>
        /// Only the base metadata is cached; there is no ValidateRequiredString call, so Database
        /// may be left without display text.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));

            inputParameters.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));

            // The collection output is declared as IEnumerable<object>, the type the Mailboxes
            // property carries. It is added with the context and the argument instead of a value.
            inputParameters.Add(new ScriptArgument("Mailboxes", typeof(IEnumerable<object>), context, Mailboxes));

            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            Execute64bit(inputParameters, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}
