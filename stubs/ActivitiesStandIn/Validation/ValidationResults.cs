// Stand-in for the WF4 runtime (System.Activities.Validation.ValidationResults): the errors of a
// validated workflow.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Activities.Validation
{
    public class ValidationResults
    {
        internal ValidationResults(IEnumerable<ValidationError> results)
        {
            List<ValidationError> errors = new List<ValidationError>();
            foreach (ValidationError result in results)
            {
                if (!result.IsWarning)
                {
                    errors.Add(result);
                }
            }
            Errors = new ReadOnlyCollection<ValidationError>(errors);
        }

        /// <summary>
        /// The errors; warnings are left out.
        /// </summary>
        public ReadOnlyCollection<ValidationError> Errors { get; private set; }
    }
}
