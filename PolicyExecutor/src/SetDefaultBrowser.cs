/*
 * Defines an activity that sets the default browser by sending one string and the integer Result
 * output to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.ComponentModel;
using System.Collections.Generic;
using System.Management.Automation;

namespace PolicyExecutor {
    public sealed class SetDefaultBrowser : ScriptActivity {
        /// <summary>
        /// RequiredArgument makes workflow validation report Browser when it is left unbound, and
        /// CacheMetadata adds no separate string check.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> Browser { get; set; }

        public SetDefaultBrowser() {
            this.DisplayName = "Set Default Browser";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata) {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context) {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            // The argument is named DefaultBrowser, not Browser, and it has no item object or
            // item-property string.
            lstArgs.Add(new ScriptArgument("DefaultBrowser",
                typeof(System.String),
                Browser.Get(context),
                Browser.Direction.ToString(),
                true));

            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            ExecuteDebug(lstArgs);
        }
    }

}
