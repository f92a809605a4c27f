// Stand-in for the WF4 runtime (System.Activities.RequiredArgumentAttribute): marks an argument
// property that must be bound to an expression before the activity can run.
namespace System.Activities
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }
}
