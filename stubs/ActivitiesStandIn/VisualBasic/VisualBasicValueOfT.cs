// Stand-in for the WF4 runtime (Microsoft.VisualBasic.Activities.VisualBasicValue<TResult>): the value
// of a Visual Basic expression, written "[expression]" in a policy, over the variables and arguments
// in scope.
using System;
using System.Activities;

namespace Microsoft.VisualBasic.Activities
{
    public sealed class VisualBasicValue<TResult> : Activity<TResult>, IValueExpression
    {
        private VisualBasicExpression parsed;
        private string parsedText;

        public VisualBasicValue()
        {
        }

        public VisualBasicValue(string expressionText)
        {
            ExpressionText = expressionText;
        }

        public string ExpressionText { get; set; }

        object IValueExpression.Evaluate(ActivityContext context)
        {
            if (parsed == null || parsedText != ExpressionText)
            {
                parsed = VisualBasicExpression.Parse(ExpressionText);
                parsedText = ExpressionText;
            }
            return parsed.Evaluate(context);
        }
    }
}
