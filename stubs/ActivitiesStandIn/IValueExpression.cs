// Stand-in for the WF4 runtime: an expression activity evaluated in place to give an argument or
// variable its value.
namespace System.Activities
{
    internal interface IValueExpression
    {
        object Evaluate(ActivityContext context);
    }
}
