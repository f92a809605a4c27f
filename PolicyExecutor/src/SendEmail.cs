/*
 * Sends mail through ExecuteDebug. Execute gathers the host, user, sender, recipient, subject,
 * body, port, SSL flag and attachment; each string field is either typed or read from a property
 * of a linked item. The Password is passed after EncryptUtil.Decrypt. CacheMetadata requires six
 * string fields and flags a Port display text that produced no numeric argument. Result is the
 * only output.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PolicyExecutor
{
    public sealed class SendEmail : ScriptActivity
    {
        public InArgument<String> To { get; set; }

        public String To_DisplayArg { get; set; }

        public InArgument<Object> To_Item { get; set; }

        public String To_ItemProp { get; set; }

        public InArgument<String> From { get; set; }

        public String From_DisplayArg { get; set; }

        public InArgument<Object> From_Item { get; set; }

        public String From_ItemProp { get; set; }

        public InArgument<String> Subject { get; set; }

        public String Subject_DisplayArg { get; set; }

        public InArgument<Object> Subject_Item { get; set; }

        public String Subject_ItemProp { get; set; }

        public InArgument<String> Body { get; set; }

        public String Body_DisplayArg { get; set; }

        public InArgument<Object> Body_Item { get; set; }

        public String Body_ItemProp { get; set; }

        public InArgument<String> Host { get; set; }

        public String Host_DisplayArg { get; set; }

        public InArgument<Object> Host_Item { get; set; }

        public String Host_ItemProp { get; set; }

        public InArgument<String> User { get; set; }

        public String User_DisplayArg { get; set; }

        public InArgument<Object> User_Item { get; set; }

        public String User_ItemProp { get; set; }

        public InArgument<double> Port { get; set; }

        public String Port_DisplayArg { get; set; }

        public InArgument<Object> Port_Item { get; set; }

        public String Port_ItemProp { get; set; }

        public InArgument<String> Attachment { get; set; }

        public String Attachment_DisplayArg { get; set; }

        public InArgument<Object> Attachment_Item { get; set; }

        public String Attachment_ItemProp { get; set; }

        /// <summary>
        /// Enforced by the runtime's required-argument rule rather than through display text,
        /// unlike the six string fields.
        /// </summary>
        [RequiredArgument]
        public InArgument<bool> EnableSsl { get; set; }

        /// <summary>
        /// Unlike the other fields, it has no display text or linked-item companion, and it is
        /// expected in encrypted form.
        /// </summary>
        [RequiredArgument]
        public InArgument<String> Password { get; set; }


        public SendEmail()
        {
            DisplayName = "Send Email";
            // An implicit conversion wraps true in a literal argument, so SSL is on unless the
            // designer changes it.
            EnableSsl = true;
        }

        /// <summary>
        /// Accepts letters, digits, _, - and . before the @. After it comes either a bracketed
        /// start of a numeric address or one or more labels that each end in a dot, and the address
        /// ends with 2 to 4 letters or 1 to 3 digits plus an optional ]. A host part with no dot
        /// after the @ does not match, because at least one dotted label must come before the
        /// ending.
        /// </summary>
        private bool IsValidEmailAddr(string emailToValidate)
        {
            // Basic email address pattern
            return Regex.IsMatch(emailToValidate, @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Validate that required string arguments have been set
            ValidateRequiredString(metadata, "To", To_DisplayArg);
            ValidateRequiredString(metadata, "From", From_DisplayArg);
            ValidateRequiredString(metadata, "Subject", Subject_DisplayArg);
            ValidateRequiredString(metadata, "Body", Body_DisplayArg);
            ValidateRequiredString(metadata, "Host", Host_DisplayArg);
            ValidateRequiredString(metadata, "User", User_DisplayArg);

            // A null Port with display text present means the text could not become a numeric
            // argument; an empty Port field is accepted.
            if (Port == null)
            {
                if(!String.IsNullOrEmpty(Port_DisplayArg) && !String.IsNullOrWhiteSpace(Port_DisplayArg))
                {
                    metadata.AddValidationError(new System.Activities.Validation.ValidationError("Send Email: Please enter a numeric value in the 'Port' field"));
                }
            }
        }

        protected override void Execute(NativeActivityContext context) 
        {
            // Prepare script and parameters
            List<ScriptArgument> parameters = new List<ScriptArgument>();
            // Cleared before linking so that items from an earlier run are not reused.
            m_dicRunParameters.Clear();
            // Decrypted on each execution, so the activity holds only the encrypted text.
            parameters.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(Password.Get(context)), Password.Direction.ToString(), true));
            parameters.Add(new ScriptArgument("Host", Host_ItemProp, typeof(string), Host.Get(context), Host.Direction.ToString(), true));
            AddLinkedOjbect("Host", Host_Item.Get(context));
            parameters.Add(new ScriptArgument("User", User_ItemProp, typeof(string), User.Get(context), User.Direction.ToString(), true));
            AddLinkedOjbect("User", User_Item.Get(context));
            parameters.Add(new ScriptArgument("From", From_ItemProp, typeof(string), From.Get(context), From.Direction.ToString(), true));
            AddLinkedOjbect("From", From_Item.Get(context));
            parameters.Add(new ScriptArgument("To", To_ItemProp, typeof(string), To.Get(context), To.Direction.ToString(), true));
            AddLinkedOjbect("To", To_Item.Get(context));
            parameters.Add(new ScriptArgument("Subject", Subject_ItemProp, typeof(string), Subject.Get(context), Subject.Direction.ToString(), true));
            AddLinkedOjbect("Subject", Subject_Item.Get(context));
            parameters.Add(new ScriptArgument("Body", Body_ItemProp, typeof(string), Body.Get(context), Body.Direction.ToString(), true));
            AddLinkedOjbect("Body", Body_Item.Get(context));
            // An empty display text or unset Port means no port was entered, so the script gets a
            // null port and not a default of 0.
            if (Port != null && !String.IsNullOrWhiteSpace(Port_DisplayArg))
                parameters.Add(new ScriptArgument("Port", Port_ItemProp, typeof(int), Port.Get(context), Port.Direction.ToString(), true));
            else
                parameters.Add(new ScriptArgument("Port", Port_ItemProp, typeof(int), null, ArgumentDirection.In.ToString(), true));
            // Called on both Port branches, so a linked port item is attached even when no typed
            // port was given.
            AddLinkedOjbect("Port", Port_Item.Get(context));
            // EnableSsl and Password are the only inputs passed without an item property name.
            parameters.Add(new ScriptArgument("EnableSsl", typeof(bool), EnableSsl.Get(context), EnableSsl.Direction.ToString(), true));
            // Attachment is optional: no validation covers it, so an empty value is passed through
            // as given.
            parameters.Add(new ScriptArgument("Attachment", Attachment_ItemProp, typeof(string), Attachment.Get(context), Attachment.Direction.ToString(), true));
            AddLinkedOjbect("Attachment", Attachment_Item.Get(context));
            // Result is the only output bound here, unlike the mailbox steps, which also bind
            // OutPut_64.
            parameters.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // Execute
            this.ExecuteDebug(parameters);
        }
    }
}
