/*
 * Activity that passes one process string, optionally linked to an item object, to the inherited
 * ExecuteDebug. It reads back an int Result and a string Conditional through context-bound
 * outputs.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class IsProcessRunning : ScriptActivity
    {
        public InArgument<string> Process { get; set; }
        public string Process_DisplayArg { get; set; }
        public InArgument<object> Process_Item { get; set; }
        public string Process_ItemProp { get; set; }
        public OutArgument<string> Conditional { get; set; }

        /// <summary>
        /// Sets no DisplayName, so the workflow default, the type name, is shown.
        /// </summary>
        public IsProcessRunning()
        {
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Process has no RequiredArgument attribute, so this call is its only design-time
            // requirement.
            ValidateRequiredString(metadata, "Process", Process_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            drivers.Add(new ScriptArgument("Process", Process_ItemProp, typeof(string), Process.Get(context), Process.Direction.ToString(), true));
            AddLinkedOjbect("Process", Process_Item.Get(context));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            // Conditional is typed string here and in its ScriptArgument, so both have to change
            // together.
            drivers.Add(new ScriptArgument("Conditional", typeof(string), context, Conditional, false));
            #endregion
            this.ExecuteDebug(drivers);

        }

    }
}
