/*
 * Workflow activity that passes a computer name and a user name to the inherited ExecuteDebug call
 * and returns only the integer Result. Both inputs need display text in CacheMetadata. Execute
 * adds Computer, then UserName, then Result, linking each input's _Item object right after its
 * entry.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class UnlockLocalUser : ScriptActivity
    {
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public InArgument<string> UserName { get; set; }
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }

        public UnlockLocalUser()
        {
            DisplayName = "Unlock Local User Account";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
            // The labels passed here match the argument names used in Execute.
            this.ValidateRequiredString(metadata, "UserName", this.UserName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            this.m_dicRunParameters.Clear();
            // Direction.ToString() on an InArgument gives "In", which is the text passed as the
            // fifth constructor argument.
            iaa.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
            iaa.Add(new ScriptArgument("UserName", this.UserName_ItemProp, typeof(string), this.UserName.Get(context), this.UserName.Direction.ToString(), true));
            AddLinkedOjbect("UserName", this.UserName_Item.Get(context));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            this.ExecuteDebug(iaa);
        }
    }
}
