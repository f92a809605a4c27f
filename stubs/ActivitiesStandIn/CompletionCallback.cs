// Stand-in for the WF4 runtime (System.Activities.CompletionCallback): called when a scheduled child
// closes.
namespace System.Activities
{
    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);
}
