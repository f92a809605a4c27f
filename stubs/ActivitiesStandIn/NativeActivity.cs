// Stand-in for the WF4 runtime (System.Activities.NativeActivity): an activity that schedules
// children and delegates through its context.
namespace System.Activities
{
    public abstract class NativeActivity : Activity
    {
        protected abstract void Execute(NativeActivityContext context);

        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
            ReflectMetadata();
        }

        internal override void OnCacheMetadata()
        {
            CacheMetadata(new NativeActivityMetadata(this));
        }

        internal override void OnExecute(ActivityInstance instance, WorkflowExecutor executor)
        {
            Execute(new NativeActivityContext(executor, instance));
        }
    }
}
