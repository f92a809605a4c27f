/*
 * Defines a workflow activity that gathers the inputs for creating a directory user and hands them
 * to the ScriptActivity base to run. Each input comes as a group of four members: the value
 * itself, a display string used only during validation, a linked item object, and an item property
 * name stored with the value. CacheMetadata checks Domain and UserName when the workflow is
 * validated. Execute then reads every value from the context, builds one ScriptArgument list in a
 * fixed order and passes it to ExecuteDebug, with Result as the only output.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Activities;
using System.Resources;
using System.Reflection;

namespace PolicyExecutor
{
    #region "Activity"

    public sealed class CreateADUser : ScriptActivity
    {


        #region "Arguments"

        public InArgument<System.String> UserName { get; set; }

        public String UserName_DisplayArg { get; set; }

        public InArgument<System.Object> UserName_Item { get; set; }

        public String UserName_ItemProp { get; set; }

        public InArgument<System.String> Domain { get; set; }

        public String Domain_DisplayArg { get; set; }

        public InArgument<System.Object> Domain_Item { get; set; }

        public String Domain_ItemProp { get; set; }

        public InArgument<System.String> samAccountName { get; set; }

        public String samAccountName_DisplayArg { get; set; }

        public InArgument<System.Object> samAccountName_Item { get; set; }

        public String samAccountName_ItemProp { get; set; }

        public InArgument<System.String> OrgUnit { get; set; }

        public String OrgUnit_DisplayArg { get; set; }

        public InArgument<System.Object> OrgUnit_Item { get; set; }

        public String OrgUnit_ItemProp { get; set; }

        #endregion

        #region "Constructors"

        public CreateADUser()
        {
            this.DisplayName = "Create AD User";
        }

        #endregion

        #region "Methods"

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Calling the base first keeps whatever metadata ScriptActivity sets up in place
            // before the extra checks below run.
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // Domain gets a second check through ActiveDirectoryUtil, which is given this
            // activity's DisplayName; samAccountName and OrgUnit get no check here.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, this.Domain, this.DisplayName); 
            
            ValidateRequiredString(metadata, "UserName", UserName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            // Emptied before the list is built, so nothing stored in it by an earlier execution of
            // this same activity instance is still present for this run.
            this.m_dicRunParameters.Clear();


            // UserName and Domain are added with a trailing true, while samAccountName and OrgUnit
            // get false; these are the same two arguments CacheMetadata checks.
            ScriptlArguements.Add(new ScriptArgument("UserName", this.UserName_ItemProp, typeof(System.String),  this.UserName.Get(context), this.UserName.Direction.ToString(), true));
            // The linked item is registered under the same name as its ScriptArgument, so the name
            // ties the item to its value and ItemProp.
            AddLinkedOjbect("UserName", this.UserName_Item.Get(context));
            // Domain Name Argument cleaned up to remove spaces from the DN
            ScriptlArguements.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(System.String), ActiveDirectoryUtil.CleanDNSpaces(this.Domain.Get(context)), this.Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", this.Domain_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("samAccountName", this.samAccountName_ItemProp, typeof(System.String),  this.samAccountName.Get(context), this.samAccountName.Direction.ToString(), false));
            AddLinkedOjbect("samAccountName", this.samAccountName_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("OrgUnit", this.OrgUnit_ItemProp, typeof(System.String),  this.OrgUnit.Get(context), this.OrgUnit.Direction.ToString(), false));
            AddLinkedOjbect("OrgUnit", this.OrgUnit_Item.Get(context));

            // AssemblyName is not declared in this class and comes from the base; it uses the
            // overload without an item property and takes two trailing flags.
            ScriptlArguements.Add(new ScriptArgument("AssemblyName", typeof(System.String), this.AssemblyName.Get(context), this.AssemblyName.Direction.ToString(), true,false));
            // Result is passed as the OutArgument together with the context rather than as a value
            // read now.
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));

            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }
    #endregion
}
