/*
 * Workflow activity that gathers a site URL, an import path, an admin name, a password and an
 * UpdateVersions string. It then calls the inherited Execute64bit with RunspaceType.rtNone and XML
 * output. CacheMetadata checks display text for SiteURL, Path and AdminName, while Password and
 * UpdateVersions rely on RequiredArgument. Execute adds SiteURL, UpdateVersions, Path, AdminName
 * and Password, then OutPut_64, ResultString and Result, linking each item-backed input's _Item
 * object right after its entry.
 */
using System;
using System.Activities;
using PolicyExecutor.ExecutionEngineEnums;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class ImportSite : ScriptActivity
    {
        public InArgument<string> SiteURL { get; set; }
        public string SiteURL_DisplayArg { get; set; }
        public InArgument<object> SiteURL_Item { get; set; }
        public string SiteURL_ItemProp { get; set; }

        public InArgument<string> AdminName { get; set; }
        public string AdminName_DisplayArg { get; set; }
        public InArgument<object> AdminName_Item { get; set; }
        public string AdminName_ItemProp { get; set; }


        /// <summary>
        /// Password has no display or item companions, so RequiredArgument is its only check and no
        /// object is linked for it.
        /// </summary>
        [RequiredArgument()]
        public InArgument<string> Password { get; set; }

        /// <summary>
        /// UpdateVersions is typed as a string and has no default, so a designer must bind it or
        /// validation reports it as missing.
        /// </summary>
        [RequiredArgument()]
        public InArgument<string> UpdateVersions { get; set; }


        public InArgument<string> Path { get; set; }
        public string Path_DisplayArg { get; set; }
        public InArgument<object> Path_Item { get; set; }
        public string Path_ItemProp { get; set; }

        /// <summary>
        /// ResultString is a string output separate from the inherited integer Result, which
        /// Execute also binds.
        /// </summary>
        public OutArgument<string> ResultString { get; set; }
        public OutArgument<string> OutPut_64 { get; set; }

        public ImportSite()
        {
            DisplayName = "Import Site";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The label "Site URL" has a space, while the argument added in Execute is named
            // "SiteURL".
            this.ValidateRequiredString(metadata, "Site URL", this.SiteURL_DisplayArg);
            this.ValidateRequiredString(metadata, "Path", this.Path_DisplayArg);
            this.ValidateRequiredString(metadata, "AdminName", this.AdminName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("SiteURL", this.SiteURL_ItemProp, typeof(string), this.SiteURL.Get(context), this.SiteURL.Direction.ToString(), true));
            this.AddLinkedOjbect("SiteURL", SiteURL_Item.Get(context));
            // This argument is built without an ItemProp. SiteURL, Path and AdminName pass
            // their ItemProp.
            iaa.Add(new ScriptArgument("UpdateVersions", typeof(string), this.UpdateVersions.Get(context), this.UpdateVersions.Direction.ToString(), true));
            iaa.Add(new ScriptArgument("Path", this.Path_ItemProp, typeof(string), this.Path.Get(context), this.Path.Direction.ToString(), true));
            this.AddLinkedOjbect("Path", Path_Item.Get(context));
            iaa.Add(new ScriptArgument("AdminName", this.AdminName_ItemProp, typeof(string), this.AdminName.Get(context), this.AdminName.Direction.ToString(), true));
            this.AddLinkedOjbect("AdminName", AdminName_Item.Get(context));
            // The Password value passes through EncryptUtil.Decrypt when read, just before it
            // joins the list.
            iaa.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(this.Password.Get(context)), this.Password.Direction.ToString(), true));

            iaa.Add(new ScriptArgument("OutPut_64", typeof(string), context, this.OutPut_64));
            iaa.Add(new ScriptArgument("ResultString", typeof(string), context, this.ResultString));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            this.Execute64bit(iaa, RunspaceType.rtNone, ScriptActivity.OutputType.Xml);
        }
    }
}
