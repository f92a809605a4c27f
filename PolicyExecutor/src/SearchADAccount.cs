using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor

{

    /// <summary>
    /// Searches directory accounts in a domain, optionally limited to an organizational unit and
    /// filtered by expired, disabled and locked state, and returns the matches in AccountList.
    /// </summary>
    public sealed class SearchADAccount : ScriptActivity
    {

        /// <summary>
        /// The three filter flags start as false so that an activity dropped on the designer
        /// without them still sends a defined boolean to the script instead of an unset argument.
        /// </summary>
        public SearchADAccount()
        {
            DisplayName = "Search AD Accounts";
            AccountExpired = false;
            AccountDisabled = false;
            LockedAccount = false;
        }


        // VARIABLES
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

        /// <summary>
        /// Status: Optional
        /// </summary>
        public InArgument<string> OrgUnit { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string OrgUnit_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> OrgUnit_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string OrgUnit_ItemProp { get; set; }



        /// <summary>
        /// Status: Optional - Default beginning with framework 1.5 is false
        /// </summary>
        public InArgument<bool> AccountExpired { get; set; }            // Default = false

        /// <summary>
        /// Status: Optional - Default beginning with framework 1.5 is false
        /// </summary>
        public InArgument<bool> AccountDisabled { get; set; }           // Default = false

        /// <summary>
        /// Status: Optional - Default beginning with framework 1.5 is false
        /// </summary>
        public InArgument<bool> LockedAccount { get; set; }              // Default = false

        /// <summary>
        /// Status: Required
        /// </summary>
        [RequiredArgument]
        public InArgument<string> AccountType { get; set; }


        // OUTPUT
        // Set currently to object to accept any type of input
        /// <summary>
        /// Status: Required
        /// </summary>
        public OutArgument<IEnumerable<object>> AccountList { get; set; }



        /// <summary>
        /// Used to validate required parameters
        /// </summary>
        /// <param name="metadata">Activity metadata for validation</param>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Note that before running validations, the base class CacheMetadata method needs
            // to be executed first or all parameters will default to false/null and the policy
            // will not run 
            base.CacheMetadata(metadata);


            // Validate all user entered data to make sure it is correct and/or provided before 
            // execution of the Policy

            // -->REQUIRED ARGUMENTS
            // The following arguments are required to execute the activity successfully. Each has a 
            // corresponding variable that is used to set the desiner argument name.
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // Domain is checked twice: first that the display argument is filled in, then that the
            // domain name itself has a valid form. The name passed along lets the error show which
            // activity failed.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);

        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters,
        /// properties, and variables will be loaded into the runspace from dynamic options
        /// properties (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // Create the argument list to hold the ef parameters being passed into the runscript
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // Clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();

            // INPUT VARIABLES
            scriptArguments.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string),
                ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("Domain", Domain_Item.Get(context));

            // -->OPTIONAL ARGUMENTS
            scriptArguments.Add(new ScriptArgument("OrgUnit", OrgUnit_ItemProp, typeof(string),
                OrgUnit.Get(context), OrgUnit.Direction.ToString(), false));

            // The organizational unit is optional; a linked item is still recorded so that a value
            // taken from an earlier activity can be traced back to it.
            AddLinkedOjbect("OrgUnit", OrgUnit_Item.Get(context));

            // AccountExpired and AccountDisabled are sent with the last flag true while
            // LockedAccount is sent with false, so the three filters are not passed the same way;
            // keep this if the script relies on it.
            scriptArguments.Add(new ScriptArgument("AccountExpired", typeof(bool),
                AccountExpired.Get(context), AccountExpired.Direction.ToString(), true));

            scriptArguments.Add(new ScriptArgument("AccountDisabled", typeof(bool),
                AccountDisabled.Get(context), AccountDisabled.Direction.ToString(), true));

            scriptArguments.Add(new ScriptArgument("LockedAccount", typeof(bool),
                LockedAccount.Get(context), LockedAccount.Direction.ToString(), false));

            // AccountType is marked RequiredArgument, so the workflow runtime rejects the activity
            // before Execute if it is not bound.
            scriptArguments.Add(new ScriptArgument("AccountType", typeof(string),
                AccountType.Get(context), AccountType.Direction.ToString(), true));

            // This overload takes one extra flag after the true; CreateADComputer and
            // GetADAccountAuthorizationGroup pass AssemblyName the same way.
            scriptArguments.Add(new ScriptArgument("AssemblyName", typeof(string),
                AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));

            // OUTPUT
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // make sure the output argument exists in the list - when adding with Reflector
            // it will get set, but not when adding via the designer
            scriptArguments.Add(new ScriptArgument("AccountList", typeof(IEnumerable<object>), context,
                AccountList, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}
