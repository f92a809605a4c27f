/*
 * Takes no inputs. Each run binds a string Timezone output and the inherited int Result, then
 * calls ExecuteDebug. The constructor is empty, so DisplayName keeps whatever the base class sets,
 * and CacheMetadata is not overridden here.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PolicyExecutor.ExecutionEngineEnums;


namespace PolicyExecutor
{
    public sealed class GetSystemTimezone : ScriptActivity

    {
        #region Constructor
        public GetSystemTimezone()
        {
        }

        #endregion Constructor
        #region Arguments

        public OutArgument<String> Timezone { get; set; }

        #endregion Arguments
        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();



            psArgs.Add(new ScriptArgument("Timezone", typeof(String), context, Timezone, false));
            psArgs.Add(new ScriptArgument("Result", typeof(Int32), context, Result, false));
            ExecuteDebug(psArgs);
        }

        #endregion Execute
    }
}
