/*
 * Takes no inputs. Each run empties m_dicRunParameters, binds only the inherited int Result, and
 * passes that one-entry list to ExecuteDebug. CacheMetadata adds nothing beyond the base class, so
 * no designer field is checked.
 */
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class ClearRemoteDesktopClientHistory : ScriptActivity
    {
        #region Constructor

        public ClearRemoteDesktopClientHistory()
        {
            DisplayName = "Clear Remote Desktop Client History";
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
            // Emptied before the list is built, so this run starts with no leftover run
            // parameters.
            m_dicRunParameters.Clear();


            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(psArgs);
        }

        #endregion

    }
}
