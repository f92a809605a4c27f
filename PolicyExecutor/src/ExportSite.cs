/*
 * Exports a site by collecting four linked string inputs, a decrypted password and three output
 * bindings, then running the script through the 64-bit path with XML output. CacheMetadata
 * requires display text for the site URL, the path and the admin name, while ItemURL stays
 * optional. In Execute, each linked input is added as an argument and is followed at once by its
 * linked object, registered under the same name. The outputs are added last, each bound through
 * the context to its OutArgument.
 */
using PolicyExecutor.Utils;
using System;
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    [DefaultTemplate("ExportSite")]
    public sealed class ExportSite : ScriptActivity
    {
        [DefaultName("Site URL")]
        public InArgument<string> SiteURL { get; set; }
        /// <summary>
        /// CacheMetadata checks display texts like this one. The _Item property carries the linked
        /// object and the _ItemProp property carries the linked property name.
        /// </summary>
        public string SiteURL_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> SiteURL_Item
        {
            get;
            set;
        }

        public string SiteURL_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        /// CacheMetadata does not validate this input, so it may be left empty.
        /// </summary>
        [DefaultName("Item URL")]
        public InArgument<string> ItemURL { get; set; }
        public string ItemURL_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> ItemURL_Item
        {
            get;
            set;
        }

        public string ItemURL_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Path")]
        public InArgument<string> Path { get; set; }
        public string Path_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> Path_Item
        {
            get;
            set;
        }

        public string Path_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Admin Name")]
        public InArgument<string> AdminName { get; set; }
        public string AdminName_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> AdminName_Item
        {
            get;
            set;
        }

        public string AdminName_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        /// Marked Encrypt. Execute runs the bound value through EncryptUtil.Decrypt before it
        /// becomes a script argument, so the script receives the decrypted text.
        /// </summary>
        [RequiredArgument]
        [DefaultName("Password")]
        [Encrypt]
        public InArgument<string> Password { get; set; }

        [DefaultName("Output 64 Bit")]
        public OutArgument<string> OutPut_64 { get; set; }

        [NoOverload]
        [DefaultName("Result String")]
        public OutArgument<string> ResultString { get; set; }

        public ExportSite()
        {
            this.DisplayName = "Export Site";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Only these three inputs are checked. ItemURL and the outputs are not.
            ValidateRequiredString(metadata, "Site URL", SiteURL_DisplayArg);
            ValidateRequiredString(metadata, "Path", Path_DisplayArg);
            ValidateRequiredString(metadata, "AdminName", AdminName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            // Each linked input passes its ItemProp so the linked property name reaches the script.
            scriptArguments.Add(new ScriptArgument("SiteURL", this.SiteURL_ItemProp, typeof(string), this.SiteURL.Get(context), this.SiteURL.Direction.ToString(), true));
            this.AddLinkedOjbect("SiteURL", this.SiteURL_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("ItemURL", this.ItemURL_ItemProp, typeof(string), this.ItemURL.Get(context), this.ItemURL.Direction.ToString(), true));
            this.AddLinkedOjbect("ItemURL", this.ItemURL_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Path", this.Path_ItemProp, typeof(string), this.Path.Get(context), this.Path.Direction.ToString(), true));
            this.AddLinkedOjbect("Path", this.Path_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("AdminName", this.AdminName_ItemProp, typeof(string), this.AdminName.Get(context), this.AdminName.Direction.ToString(), true));
            this.AddLinkedOjbect("AdminName", this.AdminName_Item.Get(context));
            // Password has no linked item or property name, so it is always taken from its own
            // bound value.
            scriptArguments.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(this.Password.Get(context)), this.Password.Direction.ToString(), true));
            scriptArguments.Add(new ScriptArgument("OutPut_64", typeof(string), context, this.OutPut_64, false));

            scriptArguments.Add(new ScriptArgument("ResultString", typeof(string), context, this.ResultString, false));

            // Result is inherited from ScriptActivity and is bound the same way as the other
            // outputs.
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            // Runs through Execute64bit rather than ExecuteDebug, with RunspaceType.rtNone and XML
            // output.
            this.Execute64bit(scriptArguments, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}
