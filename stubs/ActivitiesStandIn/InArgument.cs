// Stand-in for the WF4 runtime (System.Activities.InArgument): an argument that takes a value into an
// activity.
namespace System.Activities
{
    public abstract class InArgument : Argument
    {
        internal InArgument(Type argumentType)
            : base(argumentType, ArgumentDirection.In)
        {
        }
    }
}
