/*
 * Workflow activity that collects name, user, database, UPN, OU, password and must-change-password
 * inputs and hands them, with two outputs, to the inherited Execute64bit call using
 * RunspaceType.rtNone and text output. CacheMetadata checks display text only for User, DB, UPN
 * and OU. FName and LName get no such check, and Password and MustChangePWD rely on
 * RequiredArgument. Execute reads every input from the context and pairs each item-backed input
 * with its linked object right after its entry. OutPut_64 and Result are added last.
 */
using System;
using System.Activities;
using PolicyExecutor.ExecutionEngineEnums;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class CreateMailbox : ScriptActivity
    {

        public InArgument<string> LName { get; set; }
        public string LName_DisplayArg { get; set; }
        public InArgument<object> LName_Item { get; set; }
        public string LName_ItemProp { get; set; }

        public InArgument<string> FName { get; set; }
        public string FName_DisplayArg { get; set; }
        public InArgument<object> FName_Item { get; set; }
        public string FName_ItemProp { get; set; }


        public InArgument<string> User { get; set; }
        public string User_DisplayArg { get; set; }
        public InArgument<object> User_Item { get; set; }
        public string User_ItemProp { get; set; }

        public InArgument<string> DB { get; set; }
        public string DB_DisplayArg { get; set; }
        public InArgument<object> DB_Item { get; set; }
        public string DB_ItemProp { get; set; }


        public InArgument<string> UPN { get; set; }
        public string UPN_DisplayArg { get; set; }
        public InArgument<object> UPN_Item { get; set; }
        public string UPN_ItemProp { get; set; }

        public InArgument<string> OU { get; set; }
        public string OU_DisplayArg { get; set; }
        public InArgument<object> OU_Item { get; set; }
        public string OU_ItemProp { get; set; }


        /// <summary>
        /// RequiredArgument makes workflow validation report this argument when it is unbound. The
        /// constructor binds it to true, so that error appears only if a designer clears the
        /// binding.
        /// </summary>
        [RequiredArgument()]
        public InArgument<bool> MustChangePWD { get; set; }


        /// <summary>
        /// Password has no _DisplayArg, _Item or _ItemProp companions, so it is never linked to an
        /// object and never reaches ValidateRequiredString.
        /// </summary>
        [RequiredArgument()]
        public InArgument<string> Password { get; set; }

        public OutArgument<string> OutPut_64 { get; set; }

        public CreateMailbox()
        {
            DisplayName = "Create Mailbox";

            // The bool literal converts implicitly to an InArgument<bool> holding a constant true,
            // which is the value a new activity starts with.
            MustChangePWD = true;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "User", this.User_DisplayArg);
            this.ValidateRequiredString(metadata, "DB", this.DB_DisplayArg);
            this.ValidateRequiredString(metadata, "UPN", this.UPN_DisplayArg);
            this.ValidateRequiredString(metadata, "OU", this.OU_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            this.m_dicRunParameters.Clear();
            // The Password value read from the context goes through EncryptUtil.Decrypt before it
            // is added, using the overload without an ItemProp.
            iaa.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(this.Password.Get(context)), this.Password.Direction.ToString(), true));
            iaa.Add(new ScriptArgument("UPN", this.UPN_ItemProp, typeof(string), this.UPN.Get(context), this.UPN.Direction.ToString(), true));
            AddLinkedOjbect("UPN", this.UPN_Item.Get(context));
            iaa.Add(new ScriptArgument("User", this.User_ItemProp, typeof(string), this.User.Get(context), this.User.Direction.ToString(), true));
            AddLinkedOjbect("User", this.User_Item.Get(context));
            iaa.Add(new ScriptArgument("FName", this.FName_ItemProp, typeof(string), this.FName.Get(context), this.FName.Direction.ToString(), true));
            AddLinkedOjbect("FName", this.FName_Item.Get(context));
            iaa.Add(new ScriptArgument("LName", this.LName_ItemProp, typeof(string), this.LName.Get(context), this.LName.Direction.ToString(), true));
            AddLinkedOjbect("LName", this.LName_Item.Get(context));
            iaa.Add(new ScriptArgument("DB", this.DB_ItemProp, typeof(string), this.DB.Get(context), this.DB.Direction.ToString(), true));
            AddLinkedOjbect("DB", this.DB_Item.Get(context));
            iaa.Add(new ScriptArgument("OU", this.OU_ItemProp, typeof(string), this.OU.Get(context), this.OU.Direction.ToString(), true));
            AddLinkedOjbect("OU", this.OU_Item.Get(context));

            // MustChangePWD is added as a bool without an ItemProp or a linked object.
            iaa.Add(new ScriptArgument("MustChangePWD", typeof(bool), this.MustChangePWD.Get(context), this.MustChangePWD.Direction.ToString(), true));

            iaa.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            // This activity runs through Execute64bit rather than ExecuteDebug, with rtNone as the
            // runspace type and Text as the output type.
            this.Execute64bit(iaa, RunspaceType.rtNone, ScriptActivity.OutputType.Text);
        }
    }
}
