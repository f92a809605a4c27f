using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    /// <summary>
    /// Creates a computer account with the given name in the given domain.
    /// </summary>
    public sealed class CreateADComputer : ScriptActivity
    {
        /// <summary>
        /// constructor
        /// </summary>
        public CreateADComputer()
        {
            // set the name as displayed in windows (title bar)
            DisplayName = "Create AD Computer";
        }

        // VARIABLES
        /// <summary>
        /// Status: Required
        /// </summary>
        public InArgument<string> ComputerName { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string ComputerName_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> ComputerName_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string ComputerName_ItemProp { get; set; }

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
        /// Domain is validated both for presence and for a valid name before the computer name is
        /// checked, so domain errors are listed first.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Must run before the checks below.
            base.CacheMetadata(metadata);

            // -->REQUIRED ARGUMENTS
            // The following arguments are required to execute the activity successfully. Each has a 
            // corresponding variable that is used to set the desiner argument name.
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // The DisplayName is passed so that a bad domain error names this activity.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, this.DisplayName);
            // The label Computer Name is what appears in the validation message.
            ValidateRequiredString(metadata, "Computer Name", ComputerName_DisplayArg);
        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters,
        /// properties, and variables will be loaded into the runspace from dynamic options
        /// properties (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();

            // INPUT VARIABLES
            scriptArguments.Add(new ScriptArgument("ComputerName", ComputerName_ItemProp, typeof(string),
                ComputerName.Get(context), ComputerName.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("ComputerName", ComputerName_Item.Get(context));

            // Spaces in the domain distinguished name are cleaned before the script gets it, as in
            // the other directory activities; CreateADComputer, SearchADAccount and
            // GetADAccountAuthorizationGroup all do this.
            scriptArguments.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string),
                ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));

            // Records the linked source of the domain.
            AddLinkedOjbect("Domain", Domain_Item.Get(context));

            // AssemblyName comes from the base class and uses the overload with the extra trailing
            // flag, like the other directory activities.
            scriptArguments.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), 
                AssemblyName.Direction.ToString(), true, false));

            //OUTPUT VARIABLES 
            // create the return code as an output argument
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}
