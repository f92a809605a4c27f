// Stand-in for the WF4 runtime (System.Activities.Validation.Constraint<T>): a constraint whose Body
// is given the activity under validation and its validation context.
namespace System.Activities.Validation
{
    public sealed class Constraint<T> : Constraint
    {
        public ActivityAction<T, ValidationContext> Body { get; set; }

        /// <summary>
        /// Runs Body when the activity under validation is a T.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            object target = context.Executor.ConstraintTarget;
            if (Body != null && target is T)
            {
                context.ScheduleAction(Body, (T)target, context.Executor.ConstraintContext);
            }
        }
    }
}
