// Stand-in for the WF4 runtime (System.Activities.ActivityInstanceState): where an activity instance
// is in its life.
namespace System.Activities
{
    public enum ActivityInstanceState
    {
        Executing,
        Closed,
        Canceled,
        Faulted
    }
}
