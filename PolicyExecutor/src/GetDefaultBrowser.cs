using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will retrieve the default browser settings.
    /// </summary>
    public sealed class GetDefaultBrowser : ScriptActivity
    {
        /// <summary>
        /// Filled by the script with a sequence of untyped objects describing the default browser.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<object>> Defaults { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public GetDefaultBrowser()
            : base()
        {
            DisplayName = "Get Default Browser";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // There are no inputs to validate, so only the base metadata is registered.
            base.CacheMetadata(metadata);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            var arguments = new System.Collections.Generic.List<ScriptArgument>();
            // Clears parameters left from a previous run of this activity instance.
            m_dicRunParameters.Clear();

            // Both arguments are outputs; the script takes no inputs.
            arguments.Add(new ScriptArgument("Defaults", typeof(System.Collections.Generic.IEnumerable<object>), context, Defaults, false));
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(arguments);
        }
    }
}
