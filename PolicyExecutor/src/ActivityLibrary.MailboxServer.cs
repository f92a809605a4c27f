/*
 * Exposes a script run as a workflow activity with five string inputs and four string outputs plus
 * the integer Result. Mailbox and Path are the only inputs CacheMetadata requires; IncludeFldrs,
 * ExcludeFldrs and Filter get no design-time check. Execute clears the shared run-parameter map
 * and adds each input with its item property and linked item. It then binds the outputs through
 * the context and runs the list through Execute64bit with no runspace type and XML output, the
 * same call GetMailboxQuotas makes.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class Export2010MailboxToPST : ScriptActivity
    {
        public Export2010MailboxToPST()
        {
            this.DisplayName = "Export 2010 Mailbox To PST";
        }

        /// <summary>
        /// Each input comes as a group of four: the argument itself, a _DisplayArg string read only
        /// by design-time validation, an _Item whose value is registered as the linked object, and
        /// an _ItemProp string passed into the ScriptArgument next to the name.
        /// </summary>
        public InArgument<string> Mailbox { get; set; }
        public string Mailbox_DisplayArg { get; set; }
        public InArgument<object> Mailbox_Item { get; set; }
        public string Mailbox_ItemProp { get; set; }
        public InArgument<string> IncludeFldrs { get; set; }
        public string IncludeFldrs_DisplayArg { get; set; }
        public InArgument<object> IncludeFldrs_Item { get; set; }
        public string IncludeFldrs_ItemProp { get; set; }
        public InArgument<string> ExcludeFldrs { get; set; }
        public string ExcludeFldrs_DisplayArg { get; set; }
        public InArgument<object> ExcludeFldrs_Item { get; set; }
        public string ExcludeFldrs_ItemProp { get; set; }
        public InArgument<string> Filter { get; set; }
        public string Filter_DisplayArg { get; set; }
        public InArgument<object> Filter_Item { get; set; }
        public string Filter_ItemProp { get; set; }
        public InArgument<string> Path { get; set; }
        public string Path_DisplayArg { get; set; }
        public InArgument<object> Path_Item { get; set; }
        public string Path_ItemProp { get; set; }
        public OutArgument<string> ExportRequestName { get; set; }
        public OutArgument<string> ExportRequestStatus { get; set; }
        public OutArgument<string> ResultString { get; set; }
        public OutArgument<string> OutPut_64 { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Mailbox", Mailbox_DisplayArg);
            ValidateRequiredString(metadata, "Path", Path_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgList = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lArgList.Add(new ScriptArgument("Mailbox", Mailbox_ItemProp, typeof(string), Mailbox.Get(context), Mailbox.Direction.ToString(), true ));
            AddLinkedOjbect("Mailbox", Mailbox_Item.Get(context));
            // The three inputs not validated in CacheMetadata are added exactly like the required
            // ones, including the trailing true flag.
            lArgList.Add(new ScriptArgument("IncludeFldrs", IncludeFldrs_ItemProp, typeof(string), IncludeFldrs.Get(context), IncludeFldrs.Direction.ToString(), true));
            AddLinkedOjbect("IncludeFldrs", IncludeFldrs_Item.Get(context));
            lArgList.Add(new ScriptArgument("ExcludeFldrs", ExcludeFldrs_ItemProp, typeof(string), ExcludeFldrs.Get(context), ExcludeFldrs.Direction.ToString(), true));
            AddLinkedOjbect("ExcludeFldrs", ExcludeFldrs_Item.Get(context));
            lArgList.Add(new ScriptArgument("Filter", Filter_ItemProp, typeof(string), Filter.Get(context), Filter.Direction.ToString(), true));
            AddLinkedOjbect("Filter", Filter_Item.Get(context));
            lArgList.Add(new ScriptArgument("Path", Path_ItemProp, typeof(string), Path.Get(context), Path.Direction.ToString(), true));
            AddLinkedOjbect("Path", Path_Item.Get(context));
            // The four string outputs are bound before Result, which is added last.
            lArgList.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));
            lArgList.Add(new ScriptArgument("ExportRequestName", typeof(string), context, ExportRequestName));
            lArgList.Add(new ScriptArgument("ExportRequestStatus", typeof(string), context, ExportRequestStatus));
            lArgList.Add(new ScriptArgument("ResultString", typeof(string), context, ResultString));
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            Execute64bit( lArgList, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml );
        }
    }
}
