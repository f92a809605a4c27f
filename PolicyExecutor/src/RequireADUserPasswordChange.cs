/*
 * Activity that passes a user name, a domain and the inherited AssemblyName to ExecuteDebug, and
 * reads back an int Result. Domain gets two design-time checks: presence through
 * ValidateRequiredString, and format through ActiveDirectoryUtil, which accepts either a dotted
 * name or a DC= distinguished name.
 */
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{

    public sealed class RequireADUserPasswordChange : ScriptActivity
    {

        public InArgument<string> UserName { get; set; }
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }
        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }

        public RequireADUserPasswordChange()
        {
            this.DisplayName = "Require AD User Password Change";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "UserName", UserName_DisplayArg);
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // Only literal expression text is checked for format; a linked Domain skips this
            // check.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);

        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            drivers.Add(new ScriptArgument("UserName", UserName_ItemProp, typeof(string), UserName.Get(context), UserName.Direction.ToString(), true));
            AddLinkedOjbect("UserName", UserName_Item.Get(context));

            // CleanDNSpaces strips spaces after commas only when the value is a valid
            // distinguished name. "DC=domain, DC=com" arrives as "DC=domain,DC=com", while
            // "domain.com" passes through unchanged.
            drivers.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), Domain.Get(context).CleanDNSpaces(), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));

            drivers.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            #endregion
            this.ExecuteDebug(drivers);
        }

    }

}
