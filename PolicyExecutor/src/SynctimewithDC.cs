/*
 * Takes no inputs. Each run clears m_dicRunParameters, binds only the inherited int Result and
 * passes that list to ExecuteDebug. CacheMetadata adds nothing to the base class, so no designer
 * field is checked.
 */
using System.Activities;
using System.Collections.Generic;
using System.Management;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class SynctimewithDC : ScriptActivity
    {
        #region Constructor

        public SynctimewithDC()
        {
            DisplayName = "Sync time with DC";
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
