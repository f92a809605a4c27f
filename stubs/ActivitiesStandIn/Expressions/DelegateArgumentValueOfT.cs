// Stand-in for the WF4 runtime (System.Activities.Expressions.DelegateArgumentValue<T>): the value of
// a delegate argument in scope.
namespace System.Activities.Expressions
{
    internal sealed class DelegateArgumentValue<T> : Activity<T>, IValueExpression
    {
        private readonly DelegateArgument delegateArgument;

        public DelegateArgumentValue(DelegateArgument delegateArgument)
        {
            this.delegateArgument = delegateArgument;
        }

        object IValueExpression.Evaluate(ActivityContext context)
        {
            return context.GetReferenceLocation(delegateArgument, delegateArgument.Name).Value;
        }
    }
}
