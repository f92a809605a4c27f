/*
 * Defines a workflow activity that takes a mailbox email address and binds four string outputs
 * (OutPut_64, IsMailboxForwarded, ForwardToName, DeliverandForward) plus the int Result. Unlike
 * the other activities here, it runs through base.Execute64bit instead of ExecuteDebug. Email is
 * its only required input.
 */
using System.Collections.Generic;
using System.Activities;


namespace PolicyExecutor
{
    public sealed class MailboxForwardingInformation : ScriptActivity
    {
        public InArgument<string> Email { get; set; }
        public string Email_DisplayArg { get; set; }
        public InArgument<object> Email_Item { get; set; }
        public string Email_ItemProp { get; set; }
        public OutArgument<string> OutPut_64 { get; set; }
        public OutArgument<string> IsMailboxForwarded { get; set; }
        public OutArgument<string> ForwardToName { get; set; }
        public OutArgument<string> DeliverandForward { get; set; }
        
        public MailboxForwardingInformation()
        {
            this.DisplayName = "Mailbox Forwarding Information";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Email is checked; the outputs have no design-time check.
            ValidateRequiredString(metadata, "Email", Email_DisplayArg); //Required Argument
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("Email", this.Email_ItemProp, typeof(string), Email.Get(context), this.Email.Direction.ToString(), true));
            base.AddLinkedOjbect("Email", this.Email_Item.Get(context)); 
            // All four outputs are declared typeof(string), including IsMailboxForwarded and
            // DeliverandForward, so any yes or no answer arrives as text.
            ExecuteParams.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));
            ExecuteParams.Add(new ScriptArgument("IsMailboxForwarded", typeof(string), context, IsMailboxForwarded));
            ExecuteParams.Add(new ScriptArgument("ForwardToName", typeof(string), context, ForwardToName));
            ExecuteParams.Add(new ScriptArgument("DeliverandForward", typeof(string), context, DeliverandForward));

            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

                // Execute64bit takes the list plus RunspaceType.rtNone and OutputType.Text. Every
                // other activity in this set calls ExecuteDebug instead.
                base.Execute64bit( ExecuteParams, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Text);
            }
    }
}
