/*
 * A parameterless workflow activity: each run clears m_dicRunParameters and gives ExecuteDebug a
 * list whose only entry wraps the inherited Result output.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class DisableUAC : ScriptActivity
    {
        public DisableUAC()
        {
            this.DisplayName = "Disable UAC";
        }

        /// <summary>
        /// Adds no checks of its own, so validation is only what the base class performs.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
