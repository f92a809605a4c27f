/*
 * A workflow activity with no inputs or outputs of its own. It passes only the integer Result
 * argument to ExecuteDebug, and CacheMetadata just defers to the base.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Data.SqlClient;
using System.Activities;
using System.Web.Services;
using System.Runtime.Remoting;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class WindowsDefenderSignatureUpdate : ScriptActivity
    {
        public WindowsDefenderSignatureUpdate()
        {
            DisplayName = "Windows Defender Signature Update";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // No run parameters or linked objects are added, and m_dicRunParameters is not cleared
            // here.
            List<ScriptArgument> lstScriptArgs = new List<ScriptArgument>();
            
            lstScriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(lstScriptArgs);
        }
    }
}
