// Stand-in for the WF4 runtime (System.Activities.InvalidWorkflowException): thrown when a workflow
// has validation errors and cannot run.
namespace System.Activities
{
    [Serializable]
    public class InvalidWorkflowException : Exception
    {
        public InvalidWorkflowException(string message)
            : base(message)
        {
        }
    }
}
