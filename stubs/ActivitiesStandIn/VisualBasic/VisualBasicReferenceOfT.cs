// Stand-in for the WF4 runtime (Microsoft.VisualBasic.Activities.VisualBasicReference<TResult>): the
// variable or argument an Out argument writes to, written "[name]" in a policy.
using System;
using System.Activities;

namespace Microsoft.VisualBasic.Activities
{
    public sealed class VisualBasicReference<TResult> : Activity<Location<TResult>>, ILocationExpression
    {
        public VisualBasicReference()
        {
        }

        public VisualBasicReference(string expressionText)
        {
            ExpressionText = expressionText;
        }

        public string ExpressionText { get; set; }

        /// <summary>
        /// The expression must name a variable or argument in scope.
        /// </summary>
        Location ILocationExpression.GetLocation(ActivityContext context)
        {
            string name = ExpressionText == null ? string.Empty : ExpressionText.Trim();
            Location location = context.Environment.FindByName(name);
            if (location == null)
            {
                throw new InvalidOperationException("Compiler error(s) encountered processing expression \"" + ExpressionText + "\". '" + name + "' is not declared or is not a variable.");
            }
            return location;
        }
    }
}
