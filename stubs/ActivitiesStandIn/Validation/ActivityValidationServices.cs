// Stand-in for the WF4 runtime (System.Activities.Validation.ActivityValidationServices): validates a
// workflow without running it.
namespace System.Activities.Validation
{
    public static class ActivityValidationServices
    {
        /// <summary>
        /// Caches the metadata of every activity, checks required arguments and runs the constraints.
        /// </summary>
        public static ValidationResults Validate(Activity toValidate)
        {
            if (toValidate == null)
            {
                throw new ArgumentNullException("toValidate");
            }
            return new ValidationResults(WorkflowTree.Process(toValidate, true));
        }
    }
}
