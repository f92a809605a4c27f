/*
 * Takes one email address and returns a size string, an OutPut_64 string and Result. Unlike the
 * ExecuteDebug activities, Execute hands its list to Execute64bit with runspace type rtNone and
 * text output. Before that call it clears m_dicRunParameters and adds Email with its linked item.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class GetMailboxSize : ScriptActivity
    {
        public InArgument<string> Email { get; set; }
        public string Email_DisplayArg { get; set; }
        public InArgument<object> Email_Item { get; set; }
        public string Email_ItemProp { get; set; }

        /// <summary>
        /// The same OutPut_64 name appears in each activity here that calls Execute64bit.
        /// </summary>
        public OutArgument<string> OutPut_64 { get; set; }

        public OutArgument<string> MailboxSize { get; set; }

        public GetMailboxSize()
            : base()
        {
            DisplayName = "Mailbox Size";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Checks the Email_DisplayArg string, not the Email InArgument.
            ValidateRequiredString(metadata, "Email", Email_DisplayArg);    
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            // Email carries Email_ItemProp as strItemProp, alongside the value read from the
            // context.
            lst.Add(new ScriptArgument(
                Name: "Email",
                strItemProp: Email_ItemProp,
                Type: typeof(System.String),
                value: Email.Get(context),
                Direction: Email.Direction.ToString(),
                isInArgument: true));        

            AddLinkedOjbect("Email",Email_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "OutPut_64",
                Type: typeof(System.String),
                context: context,
                arg: OutPut_64,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "MailboxSize",
                Type: typeof(System.String),
                context: context,
                arg: MailboxSize,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));


            // OutputType.Text is chosen here, while MailboxesLargerThanX and RemoveUser pass
            // OutputType.Xml to the same call.
            Execute64bit(
                execArgs: lst,
                rsType: ExecutionEngineEnums.RunspaceType.rtNone,
                outputType: OutputType.Text);
        }
    }
}
