/*
 * Workflow activity that sends one required computer value to a script run. It declares no output
 * of its own besides the inherited Result. Execute clears the run-parameter dictionary, adds the
 * computer argument with its linked object, adds Result and calls ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class FlushDNS : ScriptActivity
    {
        public FlushDNS()
        {
            DisplayName = "Flush DNS";
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // An empty Computer entry fails validation, so the activity cannot run without a
            // target.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared before the AddLinkedOjbect call so no entry from an earlier run remains.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            // Result is the only output. It is inherited and not declared in this class.
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}
