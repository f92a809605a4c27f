/*
 * Collects computer, domain, credential and organizational-unit inputs for a workflow activity and
 * hands them to the base script runner. CacheMetadata registers design-time validation for the
 * required names and for the domain. Execute reads each value from the context, decrypts both
 * passwords and passes the domain through CleanDNSpaces. It also pairs most values with a linked
 * item object and ends by giving the assembled list to ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will join a computer to domain.
    /// </summary>
    public sealed class JoinDomain : ScriptActivity
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public JoinDomain()
            : base()
        {
            this.DisplayName = "Join Domain";
        }

        /// <summary>
        /// Each input comes as a group of four: the value itself, a display label handed to
        /// validation in CacheMetadata, a linked item object, and the item property name that
        /// ScriptArgument receives alongside the value.
        /// </summary>
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<string> ComputerUser { get; set; }
        public string ComputerUser_DisplayArg { get; set; }
        public InArgument<object> ComputerUser_Item { get; set; }
        public string ComputerUser_ItemProp { get; set; }

        public InArgument<string> ComputerPassword { get; set; }
        public string ComputerPassword_DisplayArg { get; set; }
        public InArgument<object> ComputerPassword_Item { get; set; }
        public string ComputerPassword_ItemProp { get; set; }

        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }

        public InArgument<string> DomainUser { get; set; }
        public string DomainUser_DisplayArg { get; set; }
        public InArgument<object> DomainUser_Item { get; set; }
        public string DomainUser_ItemProp { get; set; }

        public InArgument<string> DomainPassword { get; set; }
        public string DomainPassword_DisplayArg { get; set; }
        public InArgument<object> DomainPassword_Item { get; set; }
        public string DomainPassword_ItemProp { get; set; }

        public InArgument<string> OrgUnit { get; set; }
        public string OrgUnit_DisplayArg { get; set; }
        public InArgument<object> OrgUnit_Item { get; set; }
        public string OrgUnit_ItemProp { get; set; }

        public InArgument<string> Data { get; set; }
        public string Data_DisplayArg { get; set; }
        public InArgument<object> Data_Item { get; set; }
        public string Data_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Computer, ComputerUser, Domain and DomainUser go through
            // ValidateRequiredString. The password and OrgUnit groups are not checked here.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
            ValidateRequiredString(metadata, "ComputerUser", ComputerUser_DisplayArg);
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // Domain gets a second, domain-specific check from ActiveDirectoryUtil, labelled with
            // this activity's DisplayName.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, DisplayName);
            ValidateRequiredString(metadata, "DomainUser", DomainUser_DisplayArg);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            var arguments = new System.Collections.Generic.List<ScriptArgument>();
            // Emptied before any argument is built, so nothing from an earlier execution of this
            // activity instance is still in it when this run starts.
            m_dicRunParameters.Clear();

            // The _ItemProp name travels with the value into ScriptArgument, and AddLinkedOjbect
            // then records the linked item under the same argument name.
            arguments.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            arguments.Add(new ScriptArgument("ComputerUser", ComputerUser_ItemProp, typeof(string), ComputerUser.Get(context), ComputerUser.Direction.ToString(), true));
            AddLinkedOjbect("ComputerUser", ComputerUser_Item.Get(context));

            // It is expected that this password is encrypted as it came straight from the AMP file
            arguments.Add(new ScriptArgument("ComputerPassword", typeof(string), EncryptUtil.Decrypt(ComputerPassword.Get(context)), ComputerPassword.Direction.ToString(), true));

            // The domain goes through CleanDNSpaces before it is added, so the script receives the
            // cleaned form rather than the raw input.
            arguments.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));

            arguments.Add(new ScriptArgument("DomainUser", DomainUser_ItemProp, typeof(string), DomainUser.Get(context), DomainUser.Direction.ToString(), true));
            AddLinkedOjbect("DomainUser", DomainUser_Item.Get(context));

            // It is expected that this password is encrypted as it came straight from the AMP file
            arguments.Add(new ScriptArgument("DomainPassword", typeof(string), EncryptUtil.Decrypt(DomainPassword.Get(context)), DomainPassword.Direction.ToString(), true));

            arguments.Add(new ScriptArgument("OrgUnit", OrgUnit_ItemProp, typeof(string), OrgUnit.Get(context), OrgUnit.Direction.ToString(), true));
            AddLinkedOjbect("OrgUnit", OrgUnit_Item.Get(context));

            // AssemblyName comes from the base activity and is added with an extra trailing false
            // flag that the other inputs do not pass.
            arguments.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));

            // Perform argument explcitly provided in the data
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // Result is added last as the output slot. ExecuteDebug receives the whole list, so
            // any new input has to be added before this call.
            ExecuteDebug(arguments);
        }
    }
}
