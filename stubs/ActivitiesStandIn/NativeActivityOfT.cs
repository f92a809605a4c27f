// Stand-in for the WF4 runtime (System.Activities.NativeActivity<TResult>): a native activity with a
// typed Result.
namespace System.Activities
{
    /// <summary>
    /// Unlike WF4, this stub has no Cancel, Abort or CanInduceIdle to override.
    /// </summary>
    public abstract class NativeActivity<TResult> : Activity<TResult>
    {
        protected abstract void Execute(NativeActivityContext context);

        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
            ReflectMetadata();
        }

        internal override void OnCacheMetadata()
        {
            CacheMetadata(new NativeActivityMetadata(this));
            EnsureResultArgument();
        }

        internal override void OnExecute(ActivityInstance instance, WorkflowExecutor executor)
        {
            Execute(new NativeActivityContext(executor, instance));
        }
    }
}
