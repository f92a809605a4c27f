using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// Workflow activity with no inputs of its own. It sends only the inherited Result output
    /// through ExecuteDebug.
    /// </summary>
    public sealed class SuspendWorkstation : ScriptActivity
    {
        public SuspendWorkstation()
        {
            DisplayName = "Suspend Workstation";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared even though nothing is added to it here, so this run starts with an empty
            // dictionary.
            m_dicRunParameters.Clear();

            // Result is inherited and is the only argument in the list.
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}
