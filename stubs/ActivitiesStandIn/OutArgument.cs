// Stand-in for the WF4 runtime (System.Activities.OutArgument): an argument that carries a value out
// of an activity.
namespace System.Activities
{
    public abstract class OutArgument : Argument
    {
        internal OutArgument(Type argumentType)
            : base(argumentType, ArgumentDirection.Out)
        {
        }
    }
}
