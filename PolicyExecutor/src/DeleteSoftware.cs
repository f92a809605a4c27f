/*
 * Defines an uninstall activity that passes one application name and the integer Result output to
 * the inherited ExecuteDebug runner. The names differ between steps: validation uses the key
 * Application Name, while the ScriptArgument and the linked item both use Name.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;

namespace PolicyExecutor
{
    /// <summary>
    /// Uninstall software
    /// </summary>
    public sealed class DeleteSoftware : ScriptActivity
    {
        // Define an activity input arguments 
        public InArgument<String> ApplicationName { get; set; }
        public string ApplicationName_DisplayArg { get; set; }
        public InArgument<Object> ApplicationName_Item { get; set; }
        public string ApplicationName_ItemProp { get; set; }

        public DeleteSoftware()
        {
            this.DisplayName = "Uninstall Software";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Application Name", this.ApplicationName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            
            // Inputs use the overload that takes the item-property string, the current value and
            // the direction text, which is "In" for an InArgument, with true as the last argument.
            lstArgs.Add(new ScriptArgument("Name",
                ApplicationName_ItemProp,
                typeof(System.String),
                ApplicationName.Get(context),
                ApplicationName.Direction.ToString(),
                true));
            this.AddLinkedOjbect("Name", this.ApplicationName_Item.Get(context));

            // Outputs pass the context and the OutArgument itself rather than a value, with false
            // as the last argument.
            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // There is no RunAsType choice here, so the list always goes to ExecuteDebug.
            ExecuteDebug(lstArgs);
        }
    }
}
