/*
 * Workflow activity that takes one email address, binds ten string outputs plus Result, and then
 * runs through the inherited Execute64bit call with RunspaceType.rtNone and XML output. Email is
 * the only input: its display text is checked in CacheMetadata, and its _Item object is linked in
 * Execute. Every other entry is an OutArgument added through the context overload, in the order
 * the properties are declared, with Result last.
 */
using PolicyExecutor.ExecutionEngineEnums;
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class EmailAddressOwner : ScriptActivity
    {
        public InArgument<string> Email { get; set; }
        public string Email_DisplayArg { get; set; }
        public InArgument<object> Email_Item { get; set; }
        public string Email_ItemProp { get; set; }
        /// <summary>
        /// The ten string outputs, OutPut_64 included, are filled only through the ScriptArgument
        /// entries Execute adds for them; nothing in this class assigns them directly.
        /// </summary>
        public OutArgument<string> OutPut_64 { get; set; }
        public OutArgument<string> DistinguishedName { get; set; }
        public OutArgument<string> EmailAddresses { get; set; }
        public OutArgument<string> FirstName { get; set; }
        public OutArgument<string> LastName { get; set; }
        public OutArgument<string> Identity { get; set; }
        public OutArgument<string> OrganizationalUnit { get; set; }
        public OutArgument<string> SamAccountName { get; set; }
        public OutArgument<string> RecipientType { get; set; }
        public OutArgument<string> WhenCreated { get; set; }

        public EmailAddressOwner()
        {
            DisplayName = "Email Address Owner";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "Email", this.Email_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();
            // Email is the only entry that carries an ItemProp and gets a linked object.
            iaa.Add(new ScriptArgument("Email", this.Email_ItemProp, typeof(string), this.Email.Get(context), this.Email.Direction.ToString(), true));
            AddLinkedOjbect("Email", this.Email_Item.Get(context));

            iaa.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64));
            iaa.Add(new ScriptArgument("DistinguishedName", typeof(string), context, this.DistinguishedName));
            iaa.Add(new ScriptArgument("EmailAddresses", typeof(string), context, this.EmailAddresses));
            iaa.Add(new ScriptArgument("FirstName", typeof(string), context, this.FirstName));
            iaa.Add(new ScriptArgument("LastName", typeof(string), context, this.LastName));
            iaa.Add(new ScriptArgument("Identity", typeof(string), context, this.Identity));
            iaa.Add(new ScriptArgument("OrganizationalUnit", typeof(string), context, this.OrganizationalUnit));
            iaa.Add(new ScriptArgument("SamAccountName", typeof(string), context, this.SamAccountName));
            iaa.Add(new ScriptArgument("RecipientType", typeof(string), context, this.RecipientType));
            iaa.Add(new ScriptArgument("WhenCreated", typeof(string), context, this.WhenCreated));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            // The output type here is Xml, where CreateMailbox passes Text; both pass rtNone.
            this.Execute64bit(iaa, RunspaceType.rtNone, ScriptActivity.OutputType.Xml);
        }
    }
}
