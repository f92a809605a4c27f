// Stand-in for the WF4 runtime (System.Activities.Validation.ValidationError): one error or warning
// found while preparing a workflow.
namespace System.Activities.Validation
{
    public class ValidationError
    {
        public ValidationError(string message)
            : this(message, false, string.Empty)
        {
        }

        public ValidationError(string message, bool isWarning)
            : this(message, isWarning, string.Empty)
        {
        }

        public ValidationError(string message, bool isWarning, string propertyName)
        {
            Message = message;
            IsWarning = isWarning;
            PropertyName = propertyName;
        }

        public string Message { get; private set; }

        public bool IsWarning { get; private set; }

        public string PropertyName { get; private set; }

        /// <summary>
        /// The activity the error is about.
        /// </summary>
        internal Activity Source { get; set; }
    }
}
