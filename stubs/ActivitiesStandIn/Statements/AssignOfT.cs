// Stand-in for the WF4 runtime (System.Activities.Statements.Assign<T>): gives the location named by
// To the value of Value.
namespace System.Activities.Statements
{
    public sealed class Assign<T> : NativeActivity
    {
        [RequiredArgument]
        public OutArgument<T> To { get; set; }

        [RequiredArgument]
        public InArgument<T> Value { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            To.Set(context, Value.Get(context));
        }
    }
}
