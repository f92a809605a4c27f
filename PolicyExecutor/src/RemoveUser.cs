/*
 * Takes a site URL, a user name, an admin name and a password. It returns OutPut_64, ResultString
 * and Result through Execute64bit, with runspace type rtNone and XML output. SiteURL, UserName and
 * AdminName each have a _DisplayArg checked in CacheMetadata and an _Item registered with
 * AddLinkedOjbect after its entry. Password is enforced by RequiredArgument and has no linked
 * item. Execute clears m_dicRunParameters first and adds entries in declaration order, inputs then
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class RemoveUser : ScriptActivity
    {
        public InArgument<string> SiteURL { get; set; }
        public string SiteURL_DisplayArg { get; set; }
        public InArgument<object> SiteURL_Item { get; set; }
        public string SiteURL_ItemProp { get; set; }

        public InArgument<string> UserName { get; set; }
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }


        public InArgument<string> AdminName { get; set; }
        public string AdminName_DisplayArg { get; set; }
        public InArgument<object> AdminName_Item { get; set; }
        public string AdminName_ItemProp { get; set; }

        /// <summary>
        /// Has no _DisplayArg, so ValidateRequiredString plays no part. The RequiredArgument
        /// attribute makes workflow validation fail when the argument is unbound.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> Password { get; set; }

        public OutArgument<string> OutPut_64 {get; set;}
        public OutArgument<string> ResultString { get; set; }

        /// <summary>
        /// There is no explicit base() call, but C# still runs the parameterless base constructor
        /// before this body.
        /// </summary>
        public RemoveUser()
        {
            DisplayName = "Remove User";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Labels such as "Site URL" differ from the property names; each check is against the
            // matching _DisplayArg string.
            ValidateRequiredString(metadata, "Site URL", SiteURL_DisplayArg);    
            ValidateRequiredString(metadata, "UserName", UserName_DisplayArg);   
            ValidateRequiredString(metadata, "AdminName", AdminName_DisplayArg); 
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            // SiteURL's entry includes SiteURL_ItemProp as strItemProp.
            lst.Add(new ScriptArgument(
                Name: "SiteURL",
                strItemProp: SiteURL_ItemProp,
                Type: typeof(System.String),
                value: SiteURL.Get(context),
                Direction: SiteURL.Direction.ToString(),
                isInArgument: true));        

            AddLinkedOjbect("SiteURL",SiteURL_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "UserName",
                Type: typeof(System.String),
                value: UserName.Get(context),
                Direction: UserName.Direction.ToString(),
                isInArgument: true));        

            AddLinkedOjbect("UserName",UserName_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "AdminName",
                Type: typeof(System.String),
                value: AdminName.Get(context),
                Direction: AdminName.Direction.ToString(),
                isInArgument: true));        

            AddLinkedOjbect("AdminName",AdminName_Item.Get(context));            
            // The value read from Password goes through EncryptUtil.Decrypt, and the entry carries
            // Decrypt's return value instead of the text read from the context.
            lst.Add(new ScriptArgument(
                Name: "Password",
                Type: typeof(System.String),
                value: EncryptUtil.Decrypt(Password.Get(context)),
                Direction: Password.Direction.ToString(),
                isInArgument: true));        

            // Outputs follow the inputs: OutPut_64, then ResultString, then Result last.
            lst.Add(new ScriptArgument(
                Name: "OutPut_64",
                Type: typeof(System.String),
                context: context,
                arg: OutPut_64,
                isInArgument: false));        
   
            lst.Add(new ScriptArgument(
                Name: "ResultString",
                Type: typeof(System.String),
                context: context,
                arg: ResultString,
                isInArgument: false));    

            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));


            // Same call shape as MailboxesLargerThanX: rtNone runspace and XML output.
            Execute64bit(
                execArgs: lst,
                rsType: ExecutionEngineEnums.RunspaceType.rtNone,
                outputType: OutputType.Xml);
        }
    }
}
