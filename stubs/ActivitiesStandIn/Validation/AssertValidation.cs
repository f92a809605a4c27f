// Stand-in for the WF4 runtime (System.Activities.Validation.AssertValidation): adds a validation
// error for the activity under validation when its assertion is false.
namespace System.Activities.Validation
{
    public sealed class AssertValidation : NativeActivity
    {
        [RequiredArgument]
        public InArgument<bool> Assertion { get; set; }

        [RequiredArgument]
        public InArgument<string> Message { get; set; }

        public InArgument<string> PropertyName { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            if (!Assertion.Get(context))
            {
                ValidationError error = new ValidationError(Message.Get(context), false, PropertyName.Get(context));
                error.Source = context.Executor.ConstraintTarget;
                context.Executor.AssertionErrors.Add(error);
            }
        }
    }
}
