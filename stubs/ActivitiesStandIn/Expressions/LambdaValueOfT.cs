// Stand-in for the WF4 runtime (System.Activities.Expressions.LambdaValue<T>): a value computed by a
// C# lambda over the activity context.
using System.Linq.Expressions;

namespace System.Activities.Expressions
{
    internal sealed class LambdaValue<T> : Activity<T>, IValueExpression
    {
        private readonly Func<ActivityContext, T> compiled;

        public LambdaValue(Expression<Func<ActivityContext, T>> lambdaValue)
        {
            compiled = lambdaValue.Compile();
        }

        object IValueExpression.Evaluate(ActivityContext context)
        {
            return compiled(context);
        }
    }
}
