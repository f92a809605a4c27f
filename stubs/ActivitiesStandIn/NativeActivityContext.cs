// Stand-in for the WF4 runtime (System.Activities.NativeActivityContext): the context of a running
// native activity, through which it schedules its children and delegates.
namespace System.Activities
{
    /// <summary>
    /// This stub can schedule only declared children and actions with up to two arguments, whereas
    /// the WF4 class also offers ScheduleFunc, a public ScheduleDelegate, ScheduleAction overloads
    /// with up to sixteen arguments, bookmarks and cancellation of children.
    /// </summary>
    public class NativeActivityContext : ActivityContext
    {
        internal NativeActivityContext(WorkflowExecutor executor, ActivityInstance instance)
            : base(executor, instance, instance.ImplementationEnvironment)
        {
        }

        /// <summary>
        /// Schedules a declared child; it runs after the current work item, and onCompleted is
        /// called with this activity's context when it closes.
        /// </summary>
        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted = null, FaultCallback onFaulted = null)
        {
            if (activity == null)
            {
                throw new ArgumentNullException("activity");
            }
            LocationEnvironment scope;
            if (Instance.Activity.Children.Contains(activity))
            {
                scope = Instance.PublicEnvironment;
            }
            else if (Instance.Activity.ImplementationChildren.Contains(activity))
            {
                scope = Instance.ImplementationEnvironment;
            }
            else
            {
                throw new InvalidOperationException("Activity '" + activity.DisplayName + "' cannot be scheduled by '" + Instance.Activity.DisplayName + "' because it is not declared as its child in CacheMetadata.");
            }
            return Executor.Schedule(activity, Instance, scope, onCompleted, onFaulted);
        }

        public ActivityInstance ScheduleAction(ActivityAction activityAction, CompletionCallback onCompleted = null, FaultCallback onFaulted = null)
        {
            return ScheduleDelegate(activityAction, new object[0], onCompleted, onFaulted);
        }

        public ActivityInstance ScheduleAction<T>(ActivityAction<T> activityAction, T argument, CompletionCallback onCompleted = null, FaultCallback onFaulted = null)
        {
            return ScheduleDelegate(activityAction, new object[] { argument }, onCompleted, onFaulted);
        }

        public ActivityInstance ScheduleAction<T1, T2>(ActivityAction<T1, T2> activityAction, T1 argument1, T2 argument2, CompletionCallback onCompleted = null, FaultCallback onFaulted = null)
        {
            return ScheduleDelegate(activityAction, new object[] { argument1, argument2 }, onCompleted, onFaulted);
        }

        /// <summary>
        /// A delegate without a handler schedules nothing and gives null.
        /// </summary>
        private ActivityInstance ScheduleDelegate(ActivityDelegate activityDelegate, object[] argumentValues, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            if (activityDelegate == null)
            {
                throw new ArgumentNullException("activityDelegate");
            }
            if (!Instance.Activity.Delegates.Contains(activityDelegate))
            {
                throw new InvalidOperationException("A delegate cannot be scheduled by '" + Instance.Activity.DisplayName + "' because it is not declared in CacheMetadata.");
            }
            if (activityDelegate.Handler == null)
            {
                return null;
            }
            LocationEnvironment scope = new LocationEnvironment(Instance.PublicEnvironment);
            DelegateArgument[] arguments = activityDelegate.GetDelegateArguments();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] != null)
                {
                    Location location = arguments[i].CreateLocation();
                    location.Value = argumentValues[i];
                    scope.Declare(arguments[i], arguments[i].Name, location);
                }
            }
            return Executor.Schedule(activityDelegate.Handler, Instance, scope, onCompleted, onFaulted);
        }
    }
}
