/*
 * Takes a domain and a group name, and returns a members collection plus Result through
 * ExecuteDebug. Domain gets two checks in CacheMetadata, and in Execute it is passed through
 * ActiveDirectoryUtil.CleanDNSpaces before use; GroupName is read as is. Each input is followed by
 * an AddLinkedOjbect call for its _Item object. The inherited AssemblyName joins the list as an
 * input before the outputs.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class GetADGroupMembers : ScriptActivity
    {
        public GetADGroupMembers()
            : base()
        {
            DisplayName = "Get AD Group Members";
        }

        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }

        public InArgument<string> GroupName { get; set; }
        public string GroupName_DisplayArg { get; set; }
        public InArgument<object> GroupName_Item { get; set; }
        public string GroupName_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> Members { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // The first check looks at Domain_DisplayArg. The second hands ActiveDirectoryUtil the
            // Domain InArgument itself, together with this activity's DisplayName.
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, this.Domain, this.DisplayName);

            // GroupName gets only the required-string check.
            ValidateRequiredString(metadata, "GroupName", GroupName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            // The entry's value is whatever CleanDNSpaces returns for the domain, not the raw text
            // read from the context.
            lst.Add(new ScriptArgument(
                Name: "Domain",
                strItemProp: Domain_ItemProp,
                Type: typeof(System.String),
                value: ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)),
                Direction: Domain.Direction.ToString(),
                isInArgument: true));

            AddLinkedOjbect("Domain", Domain_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "GroupName",
                strItemProp: GroupName_ItemProp,
                Type: typeof(System.String),
                value: GroupName.Get(context),
                Direction: GroupName.Direction.ToString(),
                isInArgument: true));

            AddLinkedOjbect("GroupName", GroupName_Item.Get(context));            
            // Flagged isAssemblyName false, like the AssemblyName entry in FirewallStatus.
            lst.Add(new ScriptArgument(
                Name: "AssemblyName",
                Type: typeof(System.String),
                value: AssemblyName.Get(context),
                Direction: AssemblyName.Direction.ToString(),
                isInArgument: true,
                isAssemblyName:false));

            // Declared as IEnumerable<Object>, matching the OutArgument's type argument.
            lst.Add(new ScriptArgument(
                Name: "Members",
                Type: typeof(System.Collections.Generic.IEnumerable<System.Object>),
                context: context,
                arg: Members,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));


            ExecuteDebug(
                execArgs: lst);
        }
    }
}
