/*
 * Activity with no inputs that clears the inherited run parameters and hands ExecuteDebug two
 * output bindings: the CDRomInfo collection and the int Result.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class CDRom : ScriptActivity
    {
        public OutArgument<IEnumerable<object>> CDRomInfo { get; set; }

        public CDRom()
        {
            this.DisplayName = "CDRom Information";
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            // The OutArgument and the context are passed instead of a value, so the run can set
            // CDRomInfo.
            drivers.Add(new ScriptArgument("CDRomInfo", typeof(IEnumerable<object>), context, CDRomInfo, false));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            #endregion
            this.ExecuteDebug(drivers);
        }

    }

}
