// Stand-in for the WF4 runtime: an expression activity naming the location an Out argument writes to.
namespace System.Activities
{
    internal interface ILocationExpression
    {
        Location GetLocation(ActivityContext context);
    }
}
