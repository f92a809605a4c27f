// Stand-in for the WF4 runtime (System.Activities.Expressions.VariableValue<T>): the value of a
// variable in scope.
namespace System.Activities.Expressions
{
    internal sealed class VariableValue<T> : Activity<T>, IValueExpression
    {
        private readonly Variable variable;

        public VariableValue(Variable variable)
        {
            this.variable = variable;
        }

        object IValueExpression.Evaluate(ActivityContext context)
        {
            return context.GetReferenceLocation(variable, variable.Name).Value;
        }
    }
}
