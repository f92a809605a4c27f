using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{

    /// <summary>
    /// Returns the authorization groups of one directory user in the given domain through
    /// GroupList.
    /// </summary>
    public sealed class GetADAccountAuthorizationGroup : ScriptActivity
    {
        /// <summary>
        /// constructor
        /// </summary>
        public GetADAccountAuthorizationGroup()
        {
            // Display caption for the designer.
            this.DisplayName = "Get AD Users Authorization Group Membership";
        }

        // VARIABLES
        /// <summary>
        /// Status: Required
        /// </summary>
        public InArgument<string> UserDN { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string UserDN_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> UserDN_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string UserDN_ItemProp { get; set; }

        /// <summary>
        /// Status: Required
        /// </summary>
        public InArgument<string> Domain { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string Domain_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> Domain_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string Domain_ItemProp { get; set; }


        // OUTPUT
        /// <summary>
        /// Status: Required
        /// </summary>
        public OutArgument<IEnumerable<object>> GroupList { get; set; }

        /// <summary>
        /// Domain presence and name form are checked first, then the user.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Must run before the checks below.
            base.CacheMetadata(metadata);

            // -->REQUIRED ARGUMENTS
            // The following arguments are required to execute the activity successfully. Each has a 
            // corresponding variable that is used to set the desiner argument name.
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // The DisplayName is passed so the domain error names this activity.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);
            // The label is User although the property is UserDN.
            ValidateRequiredString(metadata, "User", UserDN_DisplayArg);
        }

        /// <summary>
        /// Passes the user and domain to the script, then collects GroupList and the return code.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();

            scriptArguments.Add(new ScriptArgument("User", UserDN_ItemProp, typeof(string),
            UserDN.Get(context), UserDN.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("User", UserDN_Item.Get(context));

            // Spaces in the domain name are cleaned before it is sent, as in the other directory
            // activities.
            scriptArguments.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string),
            ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));

            AddLinkedOjbect("Domain", Domain_Item.Get(context));

            // AssemblyName comes from the base class and uses the overload with the extra trailing
            // flag.
            scriptArguments.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), 
            AssemblyName.Direction.ToString(), true, false));

            // OUTPUT
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // Output list of groups; Result is added before it here, the reverse of
            // ReplicationPartners.
            scriptArguments.Add(new ScriptArgument("GroupList", typeof(IEnumerable<object>), context,
            GroupList, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}
