/*
 * Exposes a script run that takes one required email string and returns nine named outputs plus
 * the integer Result. Execute builds the argument list and runs it through Execute64bit with no
 * runspace type and XML output, rather than through ExecuteDebug. Each output is bound by name
 * through the activity context. The order in which the ScriptArgument entries are added is the
 * order the executor receives them.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class GetMailboxQuotas :  ScriptActivity
    {
        public InArgument<string> Email { get; set; }
        public string Email_DisplayArg { get; set; }
        public InArgument<object> Email_Item { get; set; }
        public string Email_ItemProp { get; set; }
        public OutArgument<string> OutPut_64 { get; set; }
        public OutArgument<string> MailboxDisplayName { get; set; }
        public OutArgument<double> MaxReceiveSize { get; set; }
        public OutArgument<double> MaxSendSize { get; set; }
        public OutArgument<string> MailboxSize { get; set; }
        public OutArgument<string> ProhibitSendQuota { get; set; }
        public OutArgument<string> ProhibitSendReceiveQuota { get; set; }
        public OutArgument<string> IssueWarningQuota { get; set; }
        public OutArgument<string> RulesQuota { get; set; }  

        public GetMailboxQuotas()
        {
            this.DisplayName = "Get Mailbox Quotas";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Email", Email_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgList = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lArgList.Add(new ScriptArgument("Email", Email_ItemProp, typeof(string), Email.Get(context), Email.Direction.ToString(), true ));
            // Email is the only input, and its linked item is registered under the same name,
            // "Email", that the ScriptArgument uses.
            AddLinkedOjbect("Email", Email_Item.Get(context));
            lArgList.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));
            lArgList.Add(new ScriptArgument("MailboxDisplayName", typeof(string), context, MailboxDisplayName));
            lArgList.Add(new ScriptArgument("MaxReceiveSize", typeof(double), context, MaxReceiveSize));
            lArgList.Add(new ScriptArgument("MaxSendSize", typeof(string), context, MaxSendSize));
            lArgList.Add(new ScriptArgument("MailboxSize", typeof(string), context, MailboxSize));
            lArgList.Add(new ScriptArgument("ProhibitSendQuota", typeof(string), context, ProhibitSendQuota));
            lArgList.Add(new ScriptArgument("ProhibitSendReceiveQuota", typeof(string), context, ProhibitSendReceiveQuota));
            lArgList.Add(new ScriptArgument("IssueWarningQuota", typeof(string), context, IssueWarningQuota));
            lArgList.Add(new ScriptArgument("RulesQuota", typeof(string), context, RulesQuota));
            // Result is added last, after every named output, and is typed int against the base
            // class's Result.
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            // rtNone and OutputType.Xml are passed as fixed values; this activity has no property
            // to change either of them.
            Execute64bit( lArgList, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml );
        }
    }
}
