using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{

    /// <summary>
    /// Activity with no inputs; the script it runs gets only the Result return code. The
    /// constructor sets the display name, while GetOSServicePackLevel leaves it to the base class.
    /// </summary>
    public sealed class EnableWindowsActionCenter : ScriptActivity
    {
        /// <summary>
        /// constructor
        /// </summary>
        public EnableWindowsActionCenter()
        {
            // This is the caption shown on the designer surface and passed as the activity name in
            // domain validation elsewhere.
            DisplayName = "Enable Windows Action Center";
        }

        /// <summary>
        /// Only the base metadata is cached; there are no arguments to validate, so any check added
        /// later must come after the base call.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);


        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters,
        /// properties, and variables will be loaded into the runspace from dynamic options
        /// properties (runspace options)
        /// </summary>
        /// <param name="context">This parameter holds the entire parameter input for the 
        /// ScriptActivity, Date time, and such </param>
        protected override void Execute(NativeActivityContext context)
        {

            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();



            // FOREACH VARIABLES
            // In PowerShell, null values will get sent to SetVariable as Empty strings. When retrieving
            // it back you must have a test for IsNullOrEmpty

            // OUTPUT

            // create the return code as an output argument
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            // always execute with debugging
            ExecuteDebug(scriptArguments);

        }
    }

}
