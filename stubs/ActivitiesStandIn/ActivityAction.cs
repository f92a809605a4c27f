// Stand-in for the WF4 runtime (System.Activities.ActivityAction): a handler without arguments.
namespace System.Activities
{
    public sealed class ActivityAction : ActivityDelegate
    {
        internal override DelegateArgument[] GetDelegateArguments()
        {
            return new DelegateArgument[0];
        }
    }
}
