/*
 * A parameterless workflow activity whose run clears m_dicRunParameters and hands ExecuteDebug one
 * ScriptArgument for the inherited Result.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class HibernateWorkstation : ScriptActivity
    {
        public HibernateWorkstation()
        {
            this.DisplayName = "Hibernate Workstation";
        }

        /// <summary>
        /// Overrides CacheMetadata without adding checks, so validation is only what the base
        /// performs.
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
