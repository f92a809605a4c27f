// Stand-in for the WF4 runtime (System.Activities.Expressions.VariableReference<T>): the location of a
// variable in scope, for an Out argument.
namespace System.Activities.Expressions
{
    internal sealed class VariableReference<T> : Activity<Location<T>>, ILocationExpression
    {
        private readonly Variable variable;

        public VariableReference(Variable variable)
        {
            this.variable = variable;
        }

        Location ILocationExpression.GetLocation(ActivityContext context)
        {
            return context.GetReferenceLocation(variable, variable.Name);
        }
    }
}
