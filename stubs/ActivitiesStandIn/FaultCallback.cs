// Stand-in for the WF4 runtime (System.Activities.FaultCallback): called when a scheduled child
// faults.
namespace System.Activities
{
    public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);
}
