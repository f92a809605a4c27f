/*
 * Defines a workflow activity that takes a domain name and an IP address and passes them, with an
 * integer Result output, to the inherited ExecuteDebug call. CacheMetadata checks the display text
 * of both inputs at design time. At run time, Execute reads each input from the context and builds
 * the ScriptArgument list in a fixed order.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class ARecordDelete : ScriptActivity
    {
        public InArgument<string> DomainName { get; set; }
        public string DomainName_DisplayArg { get; set; }
        public InArgument<object> DomainName_Item { get; set; }
        public string DomainName_ItemProp { get; set; }
        public InArgument<string> IPAddress { get; set; }
        public string IPAddress_DisplayArg { get; set; }
        public InArgument<object> IPAddress_Item { get; set; }
        public string IPAddress_ItemProp { get; set; }

        public ARecordDelete()
        {
            DisplayName = "A Record Delete";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The check receives the _DisplayArg text, not the DomainName binding, with
            // "DomainName" as its label.
            this.ValidateRequiredString(metadata, "DomainName", this.DomainName_DisplayArg);
            this.ValidateRequiredString(metadata, "IPAddress", this.IPAddress_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            // m_dicRunParameters is emptied before any entry is built, so nothing an earlier
            // Execute of this instance left there carries into this run.
            this.m_dicRunParameters.Clear();
            // An input entry holds its name, ItemProp, type, value and direction as text; for an
            // InArgument that text is "In". Its _Item object is then linked under the same name.
            iaa.Add(new ScriptArgument("DomainName", this.DomainName_ItemProp, typeof(string), this.DomainName.Get(context), this.DomainName.Direction.ToString(), true));
            AddLinkedOjbect("DomainName", this.DomainName_Item.Get(context));
            iaa.Add(new ScriptArgument("IPAddress", this.IPAddress_ItemProp, typeof(string), this.IPAddress.Get(context), this.IPAddress.Direction.ToString(), true));
            AddLinkedOjbect("IPAddress", this.IPAddress_Item.Get(context));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            this.ExecuteDebug(iaa);
        }
    }
}
