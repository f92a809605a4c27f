// Stand-in for the WF4 runtime (System.Activities.Validation.Constraint): a validation rule attached to
// an activity, run as a small workflow when the activity's workflow is validated or started.
namespace System.Activities.Validation
{
    public abstract class Constraint : NativeActivity
    {
        internal Constraint()
        {
        }
    }
}
