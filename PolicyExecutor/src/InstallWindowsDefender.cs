/*
 * Activity with no inputs whose run hands ExecuteDebug a single context-bound int Result.
 * CacheMetadata applies only the base checks.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class InstallWindowsDefender : ScriptActivity
    {
        public InstallWindowsDefender()
        {
            this.DisplayName = "Install Windows Defender";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            // Result is the only argument, so it is the only output the run returns.
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            #endregion
            this.ExecuteDebug(drivers);
        }
    }

}
