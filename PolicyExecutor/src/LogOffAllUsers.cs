/*
 * Takes no inputs. Each run clears m_dicRunParameters, binds only the inherited int Result and
 * calls ExecuteDebug. CacheMetadata only defers to the base class, so there is nothing here to
 * validate.
 */
using System.Activities;
using System.Collections.Generic;
using System.Management;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class LogOffAllUsers : ScriptActivity
    {
        #region Constructor

        public LogOffAllUsers()
        {
            DisplayName = "Log Off All Users";
        }

        #endregion Constructor

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(psArgs);
        }

        #endregion Execute

    }
}
