/*
 * A workflow activity that passes a Computer, a ComputerUser and a ComputerPassword to
 * ExecuteDebug along with the inherited Result. CacheMetadata checks the Computer and ComputerUser
 * display texts, but not ComputerPassword. At run time Computer and ComputerUser are packed like
 * the inputs of the other activities, each followed by its linked item, while the password is
 * handled separately.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class UnjoinDomain : ScriptActivity
    {
        public UnjoinDomain()
        {
            this.DisplayName = "Unjoin Domain";
        }

        public InArgument<string> Computer { get; set; }
        public String Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public String Computer_ItemProp { get; set; }
        public InArgument<string> ComputerUser { get; set; }
        public String ComputerUser_DisplayArg { get; set; }
        public InArgument<object> ComputerUser_Item { get; set; }
        public String ComputerUser_ItemProp { get; set; }
        public InArgument<string> ComputerPassword { get; set; }
        public String ComputerPassword_DisplayArg { get; set; }
        public InArgument<object> ComputerPassword_Item { get; set; }
        public String ComputerPassword_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
            ValidateRequiredString(metadata, "ComputerUser", this.ComputerUser_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            // Cleared first so each run begins with an empty m_dicRunParameters.
            m_dicRunParameters.Clear();
dArgs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(String), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
dArgs.Add(new ScriptArgument("ComputerUser", this.ComputerUser_ItemProp, typeof(String), this.ComputerUser.Get(context), this.ComputerUser.Direction.ToString(), true));
AddLinkedOjbect("ComputerUser", this.ComputerUser_Item.Get(context));
// The password value goes through EncryptUtil.Decrypt before packing, so the argument holds the
// result of that call. It uses the constructor without _ItemProp, has a single trailing true and
// gets no AddLinkedOjbect call.
dArgs.Add(new ScriptArgument("ComputerPassword", typeof(String), EncryptUtil.Decrypt(this.ComputerPassword.Get(context)), this.ComputerPassword.Direction.ToString(), true));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
