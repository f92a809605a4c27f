// Stand-in for the WF4 runtime (System.Activities.Activity<TResult>): an activity with a typed
// Result; the expressions of arguments are of this kind.
namespace System.Activities
{
    public abstract class Activity<TResult> : ActivityWithResult
    {
        internal Activity()
        {
        }

        public OutArgument<TResult> Result { get; set; }

        public override Type ResultType
        {
            get { return typeof(TResult); }
        }

        internal override OutArgument ResultArgument
        {
            get
            {
                if (Result == null)
                {
                    Result = new OutArgument<TResult>();
                }
                return Result;
            }
        }

        internal override void OnCacheMetadata()
        {
            ReflectMetadata();
            EnsureResultArgument();
        }

        /// <summary>
        /// An expression scheduled as an activity of its own: its value becomes the Result.
        /// </summary>
        internal override void OnExecute(ActivityInstance instance, WorkflowExecutor executor)
        {
            IValueExpression expression = this as IValueExpression;
            if (expression == null)
            {
                throw new InvalidOperationException("Activity '" + DisplayName + "' has no way to execute.");
            }
            ActivityContext context = new ActivityContext(executor, instance, instance.DeclaringEnvironment);
            Result.Set(context, (TResult)ValueConverter.Convert(expression.Evaluate(context), typeof(TResult)));
        }
    }
}
