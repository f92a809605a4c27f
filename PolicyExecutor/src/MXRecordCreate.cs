/*
 * Creates a mail exchanger record by passing a container, owner, preference and mail exchanger
 * host to the shared script runner, with the inherited Result bound as the only output. All four
 * inputs are strings, and each may be linked to an item property. CacheMetadata requires display
 * text for every one of them before the workflow can run.
 */
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    [DefaultTemplate("MXRecordCreate")]
    public sealed class MXRecordCreate : ScriptActivity
    {
        public MXRecordCreate()
        {
            this.DisplayName = "MX Record Create";
        }

        [DefaultName("Container")]
        public InArgument<string> Container { get; set; }
        /// <summary>
        /// Shown text for Container. CacheMetadata checks this text, not the bound value.
        /// </summary>
        public string Container_DisplayArg
        {
            get;
            set;
        }
        /// <summary>
        /// Linked object for Container. Execute registers it under the name "Container" right after
        /// the argument.
        /// </summary>
        [IsPropertyRefer]
        public InArgument<object> Container_Item
        {
            get;
            set;
        }

        /// <summary>
        /// Linked property name, passed as the second ScriptArgument parameter for Container.
        /// </summary>
        public string Container_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Owner")]
        public InArgument<string> Owner { get; set; }
        public string Owner_DisplayArg
        {
            get;
            set;
        }
        [IsPropertyRefer]
        public InArgument<object> Owner_Item
        {
            get;
            set;
        }

        public string Owner_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        /// Typed as string, so the value reaches the script as text, for example "10" rather than
        /// 10.
        /// </summary>
        [DefaultName("Preference")]
        public InArgument<string> Preference { get; set; }
        public string Preference_DisplayArg
        {
            get;
            set;
        }
        [IsPropertyRefer]
        public InArgument<object> Preference_Item
        {
            get;
            set;
        }

        public string Preference_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Mail Exchanger")]
        public InArgument<string> MailExchanger { get; set; }
        public string MailExchanger_DisplayArg
        {
            get;
            set;
        }
        [IsPropertyRefer]
        public InArgument<object> MailExchanger_Item
        {
            get;
            set;
        }

        public string MailExchanger_ItemProp
        {
            get;
            set;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Each of the four fields is checked by its display text.
            ValidateRequiredString(metadata, "Container", Container_DisplayArg);
            ValidateRequiredString(metadata, "Owner", Owner_DisplayArg);
            ValidateRequiredString(metadata, "Preference", Preference_DisplayArg);
            ValidateRequiredString(metadata, "MailExchanger", MailExchanger_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            // Arguments follow a fixed pattern: the argument with its property name, then its
            // linked object under the same name.
            scriptArguments.Add(new ScriptArgument("Container", this.Container_ItemProp, typeof(string), this.Container.Get(context), this.Container.Direction.ToString(), true));
            this.AddLinkedOjbect("Container", this.Container_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Owner", this.Owner_ItemProp, typeof(string), this.Owner.Get(context), this.Owner.Direction.ToString(), true));
            this.AddLinkedOjbect("Owner", this.Owner_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Preference", this.Preference_ItemProp, typeof(string), this.Preference.Get(context), this.Preference.Direction.ToString(), true));
            this.AddLinkedOjbect("Preference", this.Preference_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("MailExchanger", this.MailExchanger_ItemProp, typeof(string), this.MailExchanger.Get(context), this.MailExchanger.Direction.ToString(), true));
            this.AddLinkedOjbect("MailExchanger", this.MailExchanger_Item.Get(context));
            // Result is added last, bound through the context to its OutArgument.
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            // Runs through ExecuteDebug rather than Execute64bit.
            this.ExecuteDebug(scriptArguments);

        }
    }
}
