// Stand-in for the WF4 runtime (System.Activities.NativeActivityFaultContext): the context given to a
// fault callback, which may mark the fault handled.
namespace System.Activities
{
    public sealed class NativeActivityFaultContext : NativeActivityContext
    {
        internal NativeActivityFaultContext(WorkflowExecutor executor, ActivityInstance instance)
            : base(executor, instance)
        {
        }

        internal bool IsFaultHandled { get; private set; }

        public void HandleFault()
        {
            IsFaultHandled = true;
        }
    }
}
