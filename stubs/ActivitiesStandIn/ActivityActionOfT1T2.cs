// Stand-in for the WF4 runtime (System.Activities.ActivityAction<T1, T2>): a handler with two
// arguments.
namespace System.Activities
{
    public sealed class ActivityAction<T1, T2> : ActivityDelegate
    {
        public DelegateInArgument<T1> Argument1 { get; set; }

        public DelegateInArgument<T2> Argument2 { get; set; }

        internal override DelegateArgument[] GetDelegateArguments()
        {
            return new DelegateArgument[] { Argument1, Argument2 };
        }
    }
}
