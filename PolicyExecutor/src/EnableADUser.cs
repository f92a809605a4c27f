/*
 * Defines a workflow activity that takes a common name, a domain and an optional organizational
 * unit and forwards them to ExecuteDebug, together with the inherited AssemblyName and the int
 * Result binding. Its argument handling matches DeleteADUser step for step. CacheMetadata requires
 * Domain and CommonName text and runs the shared domain-name check, and Execute cleans the domain
 * value with ActiveDirectoryUtil.CleanDNSpaces before packing it.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class EnableADUser : ScriptActivity
    {
        public EnableADUser()
        {
            this.DisplayName = "Enable AD User";
        }
        public InArgument<string> CommonName { get; set; }
        public string CommonName_DisplayArg { get; set; }
        public InArgument<object> CommonName_Item { get; set; }
        public string CommonName_ItemProp { get; set; }
        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }
        public InArgument<string> OrgUnit { get; set; }
        public string OrgUnit_DisplayArg { get; set; }
        public InArgument<object> OrgUnit_Item { get; set; }
        public string OrgUnit_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg); //Required Argument
            // Unlike ValidateRequiredString on the line above, this check receives the Domain
            // InArgument itself rather than its _DisplayArg text.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);
            ValidateRequiredString(metadata, "CommonName", CommonName_DisplayArg); //Required Argument
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("CommonName", this.CommonName_ItemProp, typeof(string), CommonName.Get(context), this.CommonName.Direction.ToString(), true));
            base.AddLinkedOjbect("CommonName", this.CommonName_Item.Get(context)); 
            // The script receives the cleaned string, not the raw Domain value. The linked object
            // on the next line is the raw _Item binding.
            ExecuteParams.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)) , this.Domain.Direction.ToString(), true));
            base.AddLinkedOjbect("Domain", this.Domain_Item.Get(context)); 
            // OrgUnit carries false as its final flag, the only input marked that way here, and
            // has no design-time check.
            ExecuteParams.Add(new ScriptArgument("OrgUnit", this.OrgUnit_ItemProp, typeof(string), OrgUnit.Get(context), this.OrgUnit.Direction.ToString(), false));
            base.AddLinkedOjbect("OrgUnit", this.OrgUnit_Item.Get(context)); 
           // AssemblyName comes from the base class and has no _Item companion, so it uses the
           // six-parameter form and has no linked object.
           ExecuteParams.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), this.AssemblyName.Direction.ToString(), true, false));
            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }
    }
}
