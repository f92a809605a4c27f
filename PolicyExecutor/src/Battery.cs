using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will return the number of batteries and their health.
    /// </summary>
    public sealed class Battery : ScriptActivity
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public Battery()
            : base()
        {
            this.DisplayName = "Battery Information";
        }

        /// <summary>
        /// Filled by the script with one untyped object per battery.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<object>> BatteryInfo { get; set; }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            // No CacheMetadata override is needed because the activity has no required inputs.
            var arguments = new System.Collections.Generic.List<ScriptArgument>();
            // Clears parameters left from a previous run of this activity instance.
            m_dicRunParameters.Clear();

            arguments.Add(new ScriptArgument("BatteryInfo", typeof(System.Collections.Generic.IEnumerable<object>), context, BatteryInfo, false));
            // Both arguments are outputs; the script takes no inputs.
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(arguments);
        }
    }
}
