/*
 * Workflow activity with no inputs of its own. Its Execute sends only the inherited Result output
 * to ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class RemoveLocalProfiles : ScriptActivity
    {
        public RemoveLocalProfiles()
        {
            DisplayName = "Remove Local Profiles";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // Result is the only entry, so the list ExecuteDebug receives has exactly one item.
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));


            ExecuteDebug(lParms);
        }

    }
}
