// Stand-in for the WF4 runtime (System.Activities.ActivityWithResult): an activity that produces a
// value, such as an expression bound to an argument.
namespace System.Activities
{
    public abstract class ActivityWithResult : Activity
    {
        internal ActivityWithResult()
        {
        }

        public abstract Type ResultType { get; }

        /// <summary>
        /// The Result argument, created when the activity was given none.
        /// </summary>
        internal abstract OutArgument ResultArgument { get; }

        /// <summary>
        /// Adds the Result runtime argument unless the activity declared one itself.
        /// </summary>
        internal void EnsureResultArgument()
        {
            foreach (RuntimeArgument argument in RuntimeArguments)
            {
                if (argument.Name == "Result")
                {
                    return;
                }
            }
            RuntimeArgument result = new RuntimeArgument("Result", ResultType, ArgumentDirection.Out);
            result.Bind(ResultArgument);
            RuntimeArguments.Add(result);
        }
    }
}
