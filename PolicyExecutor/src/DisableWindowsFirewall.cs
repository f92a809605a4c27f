/*
 * Disables the Windows firewall by running the activity's script with no inputs. Execute only
 * clears the base run parameters, adds the integer Result and hands off to ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class DisableWindowsFirewall : ScriptActivity
    {
        public DisableWindowsFirewall()
        {
            this.DisplayName = "Disable Windows Firewall";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }
        
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // Result is the only argument, bound through the context so the run can report its
            // integer outcome.
            objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            this.ExecuteDebug(objArgs);
        }
    }
}
