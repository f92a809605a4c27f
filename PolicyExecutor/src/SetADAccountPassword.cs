/*
 * Workflow activity that hands a domain, a common name, a distinguished name and a password to the
 * inherited script runner. CacheMetadata requires a domain and sends the domain and
 * distinguished-name arguments to ActiveDirectoryUtil checks. Execute cleans the domain with
 * CleanDNSpaces, decrypts the stored password with EncryptUtil.Decrypt and adds the AssemblyName
 * and Result arguments. It then calls ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor 
{
    public sealed class SetADAccountPassword : ScriptActivity
    {
        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }
        public InArgument<string> CommonName { get; set; }
        public string CommonName_DisplayArg { get; set; }
        public InArgument<object> CommonName_Item { get; set; }
        public string CommonName_ItemProp { get; set; }
        public InArgument<string> UserDN { get; set; }
        public string UserDN_DisplayArg { get; set; }
        public InArgument<object> UserDN_Item { get; set; }
        public string UserDN_ItemProp { get; set; }
        /// <summary>
        /// Bound in encrypted form. Execute decrypts it before it enters the argument list, so the
        /// bound value must be in the form that EncryptUtil.Decrypt accepts.
        /// </summary>
        public InArgument<string> Password { get; set; }
        public string Password_DisplayArg { get; set; }
        public InArgument<object> Password_Item { get; set; }
        public string Password_ItemProp { get; set; }

        public SetADAccountPassword()
            : base()
        {
            this.DisplayName = "Set AD User Password";
        }

        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            
            ValidateRequiredString(metadata, @"Domain", this.Domain_DisplayArg);
            // Domain is both required and checked by ActiveDirectoryUtil, which also receives this
            // activity's DisplayName.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, this.Domain, this.DisplayName);

            // UserDN is checked by ActiveDirectoryUtil but not required, and CommonName has no
            // check here. Execute likewise marks both of them as not required.
            ActiveDirectoryUtil.ValidateDistinguishedNameArgument(metadata, this.UserDN, this.DisplayName);
        }

        protected override void Execute(NativeActivityContext context)
        {
             System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
             // Clears the shared base run-parameter dictionary so only this run's linked objects
             // remain.
             base.m_dicRunParameters.Clear();

            // The domain goes through ActiveDirectoryUtil.CleanDNSpaces before it is stored, so
            // the script receives that cleaned value rather than the raw input.
            lstArgs.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), this.Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", this.Domain_Item.Get(context));
            
            lstArgs.Add(new ScriptArgument("CommonName", this.CommonName_ItemProp, typeof(string), this.CommonName.Get(context), this.CommonName.Direction.ToString(), false));
            AddLinkedOjbect("CommonName", this.CommonName_Item.Get(context));
            
            lstArgs.Add(new ScriptArgument("UserDN", this.UserDN_ItemProp, typeof(string), this.UserDN.Get(context), this.UserDN.Direction.ToString(), false));
            AddLinkedOjbect("UserDN", this.UserDN_Item.Get(context));
           

            lstArgs.Add(new ScriptArgument("Password", this.Password_ItemProp, typeof(string), EncryptUtil.Decrypt(this.Password.Get(context)), this.Password.Direction.ToString(), true));
            AddLinkedOjbect("Password", this.Password_Item.Get(context));
            

            // AssemblyName is inherited from the base activity. It is passed through a
            // six-parameter ScriptArgument overload that takes an extra trailing false.
            lstArgs.Add(new ScriptArgument("AssemblyName", typeof(string), this.AssemblyName.Get(context), this.AssemblyName.Direction.ToString(), true, false));

            // Some custom activities have their own script code that needs to return a value
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
    
            // Result is the only output. The list handed to ExecuteDebug holds the four inputs,
            // AssemblyName and Result, in that order.
            ExecuteDebug(lstArgs);
        }
    }
}
