// Stand-in for the WF4 runtime (System.Activities.Validation.ValidationContext): where in the tree
// the activity under validation sits.
using System.Collections.Generic;

namespace System.Activities.Validation
{
    public sealed class ValidationContext
    {
        internal ValidationContext(List<Activity> parentChain)
        {
            ParentChain = parentChain;
        }

        /// <summary>
        /// The parents of the activity under validation, nearest first.
        /// </summary>
        internal List<Activity> ParentChain { get; private set; }
    }
}
