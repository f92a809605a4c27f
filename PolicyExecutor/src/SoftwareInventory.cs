/*
 * Workflow activity that sends one required computer name to a script run and declares a Programs
 * collection output alongside Result. Execute clears the run-parameter dictionary, adds the
 * computer-name argument with its linked object, adds both outputs and calls ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class SoftwareInventory : ScriptActivity
    {
        public SoftwareInventory()
        {
            DisplayName = "Software Inventory";
        }

        public InArgument<string> ComputerName { get; set; }
        public string ComputerName_DisplayArg { get; set; }
        public InArgument<object> ComputerName_Item { get; set; }
        public string ComputerName_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> Programs { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The label "Computer Name" contains a space, unlike the argument name "ComputerName"
            // used in Execute.
            ValidateRequiredString(metadata, "Computer Name", ComputerName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared before the linked object is registered so entries from a prior run are not
            // kept.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("ComputerName", ComputerName_ItemProp, typeof(string), ComputerName.Get(context), ComputerName.Direction.ToString(), true));
            AddLinkedOjbect("ComputerName", ComputerName_Item.Get(context));

            // Programs is registered as an output by passing the context and the OutArgument, not
            // a value.
            scriptArgs.Add(new ScriptArgument("Programs", typeof(System.Collections.Generic.IEnumerable<object>), context, Programs, false));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}
