// Stand-in for the WF4 runtime (System.Activities.ActivityAction<T>): a handler with one argument.
namespace System.Activities
{
    public sealed class ActivityAction<T> : ActivityDelegate
    {
        public DelegateInArgument<T> Argument { get; set; }

        internal override DelegateArgument[] GetDelegateArguments()
        {
            return new DelegateArgument[] { Argument };
        }
    }
}
