/*
 * Runs a script through Execute64bit for the mailbox given by Email, which can be typed or read
 * from a property of a linked item. OutPut_64, EmailAddresses and Result are bound as outputs.
 * Unlike the mailbox deletion step, Execute64bit is called without checking the process bitness.
 * CacheMetadata requires the Email display text.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation;

namespace PolicyExecutor
{
    public sealed class MailboxAddresses : ScriptActivity 
    {
        public InArgument<String> Email { get; set; }

        public String Email_DisplayArg { get; set; }

        public InArgument<Object> Email_Item { get; set; }

        public String Email_ItemProp { get; set; }

        public OutArgument<String> OutPut_64 { get; set; }
        /// <summary>
        /// Typed as a sequence of plain objects, so each element must be cast or read by reflection
        /// before use.
        /// </summary>
        public OutArgument<IEnumerable<Object>> EmailAddresses { get; set; }

        public MailboxAddresses() 
        {
            DisplayName = "Mailbox Addresses";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata) 
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Email", Email_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context) 
        {
            // Prepare script and parameters
            List<ScriptArgument> parameters = new List<ScriptArgument>();
            // Cleared before linking so that linked items from a previous run do not remain.
            m_dicRunParameters.Clear();
            parameters.Add(new ScriptArgument("Email", Email_ItemProp, typeof(string), Email.Get(context), Email.Direction.ToString(), true));
            AddLinkedOjbect("Email", Email_Item.Get(context));
            parameters.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64, false));
            parameters.Add(new ScriptArgument("EmailAddresses", typeof(IEnumerable<Object>), context, EmailAddresses, false));
            parameters.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            this.Execute64bit(parameters, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}
