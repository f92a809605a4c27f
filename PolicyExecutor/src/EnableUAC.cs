/*
 * Runs with no inputs. After clearing m_dicRunParameters, Execute builds a list holding only the
 * inherited Result output and passes it to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class EnableUAC : ScriptActivity
    {
        /// <summary>
        /// Unlike the other activities here, this constructor does not assign DisplayName, so it
        /// keeps whatever the base sets.
        /// </summary>
        public EnableUAC()
            : base()
        {
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();

            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));        

            ExecuteDebug(
                execArgs: lst);
        }
    }
}
