/*
 * Sets the account a service runs under by passing the service, account type, user name and
 * decrypted password to the shared script runner through ExecuteDebug. Service and User may be
 * linked to item properties, while AccountType and Password are plain values. CacheMetadata always
 * requires the service, and it requires the user and password only when the account type is User
 * Account.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using PolicyExecutor.Utils;

namespace PolicyExecutor
{
    [DefaultTemplate("SetServiceCredentials")]
    public sealed class SetServiceCredentials : ScriptActivity
    {
        public SetServiceCredentials()
        {
            this.DisplayName = "Set Service Credentials";
            // An empty string literal, so Password is bound even when a built-in account is
            // chosen.
            Password = string.Empty;
        }

        [RequiredArgument]
        [DefaultName("Service")]
        public InArgument<string> Service { get; set; }
        public string Service_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> Service_Item
        {
            get;
            set;
        }

        public string Service_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        /// Any of the four listed options. Only "User Account" adds the User and Password checks in
        /// CacheMetadata.
        /// </summary>
        [RequiredArgument]
        [DefaultName("Account Type")]
        [Options("Local System,Local Service,Network Service,User Account")]
        public InArgument<string> AccountType { get; set; }

        [DefaultName("User Name")]
        public InArgument<string> User { get; set; }
        public string User_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> User_Item
        {
            get;
            set;
        }

        public string User_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Password")]
        [Encrypt]
        public InArgument<string> Password { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Service", Service_DisplayArg);
            // The bound expression's text is compared without regard to case, so "user account"
            // also turns on the extra checks. A null AccountType or a null expression skips them.
            if (AccountType != null 
                && AccountType.Expression != null 
                && AccountType.Expression.ToString().Equals("User Account",StringComparison.OrdinalIgnoreCase))
            {
                ValidateRequiredString(metadata, "User", User_DisplayArg);
                // Password has no display text field, so its expression text stands in for it. A
                // null Password is checked as an empty string.
                ValidateRequiredString(metadata, "Password", Password==null?string.Empty : Password.Expression.ToString());
            }
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            scriptArguments.Add(new ScriptArgument("Service", this.Service_ItemProp, typeof(string), this.Service.Get(context), this.Service.Direction.ToString(), true));
            this.AddLinkedOjbect("Service", this.Service_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("AccountType", typeof(string), this.AccountType.Get(context), this.AccountType.Direction.ToString(), true));
            // User and Password are passed whatever the account type, so for built-in accounts
            // they reach the script as whatever was bound.
            scriptArguments.Add(new ScriptArgument("User", this.User_ItemProp, typeof(string), this.User.Get(context), this.User.Direction.ToString(), true));
            this.AddLinkedOjbect("User", this.User_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(this.Password.Get(context)), this.Password.Direction.ToString(), true));

            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            this.ExecuteDebug(scriptArguments);

        }
    }
}
