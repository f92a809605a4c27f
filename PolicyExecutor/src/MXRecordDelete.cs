/*
 * Workflow activity that passes a domain and a mail exchanger name to a script through
 * ExecuteDebug and reads back only Result. Each input comes as a group: the argument, its designer
 * text (_DisplayArg), a linked object (_Item) and an item property name (_ItemProp). In
 * CacheMetadata both inputs get a required-text check. Execute then adds each input followed by
 * its linked object, and adds Result last.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class MXRecordDelete : ScriptActivity
    {
        #region Constructor
        public MXRecordDelete()
        {
            DisplayName = "MX Record Delete";
        }
        #endregion

        #region Activity Properties
		/// <summary>
		/// Required by the workflow runtime; CacheMetadata also checks that Domain_DisplayArg is
		/// filled in.
		/// </summary>
		[RequiredArgumentAttribute()]
        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }
		/// <summary>
		/// Also required; checked through MailExchanger_DisplayArg.
		/// </summary>
		[RequiredArgumentAttribute()]
        public InArgument<string> MailExchanger { get; set; }
        public string MailExchanger_DisplayArg { get; set; }
        public InArgument<object> MailExchanger_Item { get; set; }
        public string MailExchanger_ItemProp { get; set; }
        #endregion

        #region Code Activity Methods
        // CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Both checks look at designer text only, so a missing value is reported at design
            // time rather than during Execute.
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            ValidateRequiredString(metadata, "MailExchanger", MailExchanger_DisplayArg);
        }

        // The NativeActivityContext captures the execution context for an instance of NativeActivity.
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputs = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();

            // The true flag marks an input; the item property name travels with the value.
            inputs.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(string), Domain.Get(context), this.Domain.Direction.ToString(), true));
            // Each linked object is registered right after its input and under the same name, so
            // names stay paired.
            this.AddLinkedOjbect("Domain", this.Domain_Item.Get(context));
            // Built the same way as Domain, with its own item property and direction.
            inputs.Add(new ScriptArgument("MailExchanger", this.MailExchanger_ItemProp, typeof(string), MailExchanger.Get(context), this.MailExchanger.Direction.ToString(), true));
            this.AddLinkedOjbect("MailExchanger", this.MailExchanger_Item.Get(context));
            // Result is the only output bound from the script.
            inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(inputs);
        }
        #endregion
    }
}
