/*
 * Workflow activity that passes a computer name, a user name and a password to the inherited
 * ExecuteDebug call, returning only the integer Result. Computer and UserName need display text at
 * design time. Password is marked RequiredArgument and, unlike the password inputs of
 * CreateMailbox, ImportSite and UploadFileToFTP, also has display and item companions. In Execute,
 * all three inputs use the same ItemProp overload, and each is paired with its linked object.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class SetLocalUserPassword : ScriptActivity
    {
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<string> UserName { get; set; }
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }

        /// <summary>
        /// RequiredArgument makes workflow validation report an unbound Password; CacheMetadata
        /// adds no display-text check for it.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> Password { get; set; }
        public string Password_DisplayArg { get; set; }
        public InArgument<object> Password_Item { get; set; }
        public string Password_ItemProp { get; set; }

        public SetLocalUserPassword()
        {
            DisplayName = "Set Password Local User";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
            this.ValidateRequiredString(metadata, "UserName", this.UserName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            // m_dicRunParameters is emptied before any entry is built, so nothing an earlier run
            // of this instance left there carries over.
            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
            iaa.Add(new ScriptArgument("UserName", this.UserName_ItemProp, typeof(string), this.UserName.Get(context), this.UserName.Direction.ToString(), true));
            AddLinkedOjbect("UserName", this.UserName_Item.Get(context));
            // Password is added with its ItemProp and the value read straight from the context,
            // and its _Item object is linked like the other inputs.
            iaa.Add(new ScriptArgument("Password", this.Password_ItemProp, typeof(string), this.Password.Get(context), this.Password.Direction.ToString(), true));
            AddLinkedOjbect("Password", this.Password_Item.Get(context));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            this.ExecuteDebug(iaa);
        }
    }
}
