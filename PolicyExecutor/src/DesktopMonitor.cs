/*
 * A workflow activity with no inputs: each run clears m_dicRunParameters, wraps the
 * DesktopMonitorInfo output and the inherited Result as ScriptArgument entries, and passes the
 * list to ExecuteDebug.
 */
using System.Activities;
using System.Collections;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class DesktopMonitor : ScriptActivity
    {
        public DesktopMonitor()
        {
            this.DisplayName = "Desktop Monitor Information";
        }

        public OutArgument<System.Collections.Generic.IEnumerable<object>> DesktopMonitorInfo { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
// Output arguments use the constructor that takes the context and the OutArgument itself, not a
// value read from it.
dArgs.Add(new ScriptArgument("DesktopMonitorInfo", typeof(System.Collections.Generic.IEnumerable<object>), context, this.DesktopMonitorInfo, false));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
