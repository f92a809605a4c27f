/*
 * Passes one DNS server value to the inherited script runner and gets back only the integer
 * Result. At validation the server's display text is required. At run time the run-parameter
 * dictionary is cleared, the DNSServer input and Result argument are built, the linked item is
 * recorded, and the list goes to ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class ClearDNSCache : ScriptActivity
    {
        public ClearDNSCache()
        {
            this.DisplayName = "Clear DNS Server Cache";
        }

        public InArgument<string> DNSServer { get; set; }
        public string DNSServer_DisplayArg { get; set; }
        public InArgument<object> DNSServer_Item { get; set; }
        public string DNSServer_ItemProp { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "DNS Server", DNSServer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            // Cleared first so that entries from an earlier run of this instance are gone before
            // AddLinkedOjbect is called.
            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("DNSServer", DNSServer_ItemProp, typeof(string), DNSServer.Get(context), DNSServer.Direction.ToString(), true));
            AddLinkedOjbect("DNSServer", DNSServer_Item.Get(context));

            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            ExecuteDebug(inputParameters);
        }
    }
}
