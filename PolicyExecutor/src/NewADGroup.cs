/*
 * A workflow activity that collects group name, domain, samAccountName and OrgUnit inputs and
 * passes them to ExecuteDebug with the inherited AssemblyName and Result. CacheMetadata checks
 * Domain for presence and through ActiveDirectoryUtil.ValidateDomainNameArgument, and also checks
 * the group name text. Execute reads each value, runs Domain through
 * ActiveDirectoryUtil.CleanDNSpaces and links each _Item value by name. samAccountName and OrgUnit
 * get no checks and carry a false final flag.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class NewADGroup : ScriptActivity
    {
        public InArgument<string> GroupName { get; set; }
        public String GroupName_DisplayArg { get; set; }
        public InArgument<object> GroupName_Item { get; set; }
        public String GroupName_ItemProp { get; set; }
        public InArgument<string> Domain { get; set; }
        public String Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public String Domain_ItemProp { get; set; }
        public InArgument<string> samAccountName { get; set; }
        public String samAccountName_DisplayArg { get; set; }
        public InArgument<object> samAccountName_Item { get; set; }
        public String samAccountName_ItemProp { get; set; }
        public InArgument<string> OrgUnit { get; set; }
        public String OrgUnit_DisplayArg { get; set; }
        public InArgument<object> OrgUnit_Item { get; set; }
        public String OrgUnit_ItemProp { get; set; }

        public NewADGroup()
        {
            this.DisplayName = "New AD Group";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Domain", this.Domain_DisplayArg);
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);
            ValidateRequiredString(metadata, "CN", this.GroupName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
// Entries are added in the order GroupName, Domain, samAccountName, OrgUnit, AssemblyName, Result,
// and each input is followed by its AddLinkedOjbect call.
dArgs.Add(new ScriptArgument("GroupName", this.GroupName_ItemProp, typeof(String), this.GroupName.Get(context), this.GroupName.Direction.ToString(), true));
AddLinkedOjbect("GroupName", this.GroupName_Item.Get(context));
// Only the Domain value passes through CleanDNSpaces. The Domain_Item value on the next line is
// linked unchanged.
dArgs.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(String), ActiveDirectoryUtil.CleanDNSpaces(this.Domain.Get(context)), this.Domain.Direction.ToString(), true));
AddLinkedOjbect("Domain", this.Domain_Item.Get(context));
dArgs.Add(new ScriptArgument("samAccountName", this.samAccountName_ItemProp, typeof(String), this.samAccountName.Get(context), this.samAccountName.Direction.ToString(), false));
AddLinkedOjbect("samAccountName", this.samAccountName_Item.Get(context));
dArgs.Add(new ScriptArgument("OrgUnit", this.OrgUnit_ItemProp, typeof(String), this.OrgUnit.Get(context), this.OrgUnit.Direction.ToString(), false));
AddLinkedOjbect("OrgUnit", this.OrgUnit_Item.Get(context));
// AssemblyName is not declared in this class, so it comes from ScriptActivity. Its entry uses the
// constructor with no _ItemProp and two trailing flags, true then false, and it gets no linked
// item.
dArgs.Add(new ScriptArgument("AssemblyName", typeof(String), this.AssemblyName.Get(context), this.AssemblyName.Direction.ToString(), true, false));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
