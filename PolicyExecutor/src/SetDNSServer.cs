/*
 * A workflow activity that passes IPaddr and DNSServers strings, their linked items and the
 * inherited Result to ExecuteDebug. CacheMetadata checks both inputs' display texts with
 * ValidateRequiredString. Execute packs each value with its _ItemProp string and the flag true,
 * then links its _Item value under the same name.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class SetDNSServer : ScriptActivity
    {
        public SetDNSServer()
        {
            this.DisplayName = "Set DNS Server";
        }

        public InArgument<string> IPaddr { get; set; }
        public String IPaddr_DisplayArg { get; set; }
        public InArgument<object> IPaddr_Item { get; set; }
        public String IPaddr_ItemProp { get; set; }
        public InArgument<string> DNSServers { get; set; }
        public String DNSServers_DisplayArg { get; set; }
        public InArgument<object> DNSServers_Item { get; set; }
        public String DNSServers_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "IPaddr", this.IPaddr_DisplayArg);
            ValidateRequiredString(metadata, "DNSServers", this.DNSServers_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
// IPaddr is read with no format check; only its display text was checked for presence at cache
// time.
dArgs.Add(new ScriptArgument("IPaddr", this.IPaddr_ItemProp, typeof(String), this.IPaddr.Get(context), this.IPaddr.Direction.ToString(), true));
AddLinkedOjbect("IPaddr", this.IPaddr_Item.Get(context));
// The DNSServers value is passed as one string, with no splitting or content check here.
dArgs.Add(new ScriptArgument("DNSServers", this.DNSServers_ItemProp, typeof(String), this.DNSServers.Get(context), this.DNSServers.Direction.ToString(), true));
AddLinkedOjbect("DNSServers", this.DNSServers_Item.Get(context));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
