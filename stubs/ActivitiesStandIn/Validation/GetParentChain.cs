// Stand-in for the WF4 runtime (System.Activities.Validation.GetParentChain): the parents of the
// activity under validation, nearest first.
using System.Collections.Generic;

namespace System.Activities.Validation
{
    public sealed class GetParentChain : Activity<IEnumerable<Activity>>, IValueExpression
    {
        [RequiredArgument]
        public InArgument<ValidationContext> ValidationContext { get; set; }

        object IValueExpression.Evaluate(ActivityContext context)
        {
            ValidationContext validationContext = (ValidationContext)context.Evaluate(ValidationContext.Expression);
            return new List<Activity>(validationContext.ParentChain);
        }
    }
}
