/*
 * Workflow activity that takes a domain name and exposes a ServerList collection. At design time,
 * CacheMetadata requires the domain's display text and hands the Domain argument to
 * ActiveDirectoryUtil for a domain-name check. Execute passes the domain through
 * ActiveDirectoryUtil.CleanDNSpaces before wrapping it. It also adds the inherited AssemblyName
 * and the outputs, then calls ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class ListADServers : ScriptActivity
    {
        public ListADServers()
		{
            DisplayName = "List Servers In Domain";
		}

        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> ServerList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // Runs after the display-text check and receives the InArgument and this activity's
            // DisplayName, so both design-time checks apply to Domain.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // The value passed on is the CleanDNSpaces result, not the raw Domain value. The
            // linked object on the next line is still registered unchanged.
            lParms.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));
            // AssemblyName comes from the base class and uses the constructor form with an extra
            // trailing false. It has no linked object.
            lParms.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            lParms.Add(new ScriptArgument("ServerList", typeof(IEnumerable<object>), context, ServerList, false));

            ExecuteDebug(lParms);
        }
    }
}
