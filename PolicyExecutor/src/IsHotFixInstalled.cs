/*
 * Defines an activity that checks whether a hotfix is installed. The hotfix id is validated
 * through its display argument in CacheMetadata. Execute then sends the id and its linked item,
 * the integer Result and a string output named Conditional to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class IsHotFixInstalled : ScriptActivity
    {
        // Input parameters
        public InArgument<string> HotFixId { get; set; }
        public string HotFixId_DisplayArg { get; set; }
        public InArgument<Object> HotFixId_Item { get; set; }
        public string HotFixId_ItemProp { get; set; }

        // Output parameters
        public OutArgument<string> Conditional { get; set; }

        public IsHotFixInstalled()
        {
            this.DisplayName = "Is HotFix Installed";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "HotFixId", this.HotFixId_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            // Clears the shared run parameters so the HotFixId link added below is the only one
            // from this run.
            m_dicRunParameters.Clear();
            
            lstArgs.Add(new ScriptArgument("HotFixId",
                this.HotFixId_ItemProp,
                typeof(System.String),
                HotFixId.Get(context),
                HotFixId.Direction.ToString(),
                true));
            // The linked item is registered under HotFixId, the same name as its ScriptArgument.
            this.AddLinkedOjbect("HotFixId", this.HotFixId_Item.Get(context));

            // Output Arguments
            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));
            
            // Conditional comes after Result in this list, while in the other activities here
            // Result is the last entry.
            lstArgs.Add(new ScriptArgument("Conditional",
                typeof(System.String),
                context,
                Conditional,
                false));

            ExecuteDebug(lstArgs);
        }
    }
}
