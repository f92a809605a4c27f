/*
 * Workflow activity that passes a computer name to a script through ExecuteDebug and binds its
 * outputs to Value and Result. It sets no DisplayName and does not override CacheMetadata, so it
 * adds no designer-text check of its own.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class GetOSArchitecture : ScriptActivity
    {
        #region Constructor
        public GetOSArchitecture()
        {
        }
        #endregion

        #region Activity Properties
		/// <summary>
		/// Marked as required for the workflow runtime; nothing in this class checks
		/// Computer_DisplayArg.
		/// </summary>
		[RequiredArgumentAttribute()]
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public OutArgument<string> Value { get; set; }

        #endregion

        #region Code Activity Methods
        // The NativeActivityContext captures the execution context for an instance of NativeActivity.
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputs = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();

            // Input built from the argument's runtime value, the item property name and the
            // argument's direction.
            inputs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), this.Computer.Direction.ToString(), true));
            // Registers the object bound to Computer_Item under the input's name, "Computer".
            this.AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
            inputs.Add(new ScriptArgument("Value", typeof(IEnumerable<object>), context, Value, false));
            // Result goes last, after the named output.
            inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(inputs);

        }
        #endregion
    }
}
