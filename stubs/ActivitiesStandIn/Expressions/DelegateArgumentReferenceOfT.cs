// Stand-in for the WF4 runtime (System.Activities.Expressions.DelegateArgumentReference<T>): the
// location of a delegate argument in scope, for an Out argument.
namespace System.Activities.Expressions
{
    internal sealed class DelegateArgumentReference<T> : Activity<Location<T>>, ILocationExpression
    {
        private readonly DelegateArgument delegateArgument;

        public DelegateArgumentReference(DelegateArgument delegateArgument)
        {
            this.delegateArgument = delegateArgument;
        }

        Location ILocationExpression.GetLocation(ActivityContext context)
        {
            return context.GetReferenceLocation(delegateArgument, delegateArgument.Name);
        }
    }
}
