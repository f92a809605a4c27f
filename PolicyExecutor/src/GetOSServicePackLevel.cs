using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{

    /// <summary>
    /// Activity that hands one computer name to its script and returns the service pack level. It
    /// has no CacheMetadata override, so the Computer argument marked required gets no design-time
    /// check here and an empty value reaches the script.
    /// </summary>
    public sealed class GetOSServicePackLevel : ScriptActivity
    {
        /// <summary>
        /// constructor
        /// </summary>
        public GetOSServicePackLevel()
        {
        }

        // VARIABLES
        /// <summary>
        /// Status: Required
        /// </summary>
        public InArgument<string> Computer { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string Computer_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> Computer_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string Computer_ItemProp { get; set; }

        // OUTPUT
        /// <summary>
        /// Status: Required
        /// </summary>
        public OutArgument<double> ServicePackLevel { get; set; }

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
            scriptArguments.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string),
                Computer.Get(context), Computer.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            // FOREACH VARIABLES
            // In PowerShell, null values will get sent to SetVariable as Empty strings. When retrieving
            // it back you must have a test for IsNullOrEmpty

            // OUTPUT
            scriptArguments.Add(new ScriptArgument("ServicePackLevel", typeof(IEnumerable<double>),
                context, ServicePackLevel, false));

            // create the return code as an output argument
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }


}
