/*
 * Activity with no inputs that clears the inherited run parameters and gives ExecuteDebug two
 * context-bound outputs: the int Result and the Updates object collection.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{

    public sealed class GetAvailableWindowsUpdates : ScriptActivity
    {
        public OutArgument<IEnumerable<object>> Updates { get; set; }
        
        public GetAvailableWindowsUpdates()
        {
            this.DisplayName = "Get Available Windows Updates";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Only the base checks apply; nothing is required from the designer.
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            drivers.Add(new ScriptArgument("Updates", typeof(IEnumerable<object>), context, Updates, false));

            #endregion

            this.ExecuteDebug(drivers);
        }

    }

}
