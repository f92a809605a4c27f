// Stand-in for the WF4 runtime (System.Activities.ArgumentDirection): which way data flows through an
// argument.
namespace System.Activities
{
    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }
}
