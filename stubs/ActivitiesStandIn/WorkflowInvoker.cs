// Stand-in for the WF4 runtime (System.Activities.WorkflowInvoker): runs a workflow to its end on the
// calling thread.
using System.Collections.Generic;
using System.Activities.Validation;
using System.Runtime.ExceptionServices;

namespace System.Activities
{
    public sealed class WorkflowInvoker
    {
        private WorkflowInvoker()
        {
        }

        public static IDictionary<string, object> Invoke(Activity workflow)
        {
            return Invoke(workflow, new Dictionary<string, object>());
        }

        /// <summary>
        /// Validates the workflow (an error throws InvalidWorkflowException), runs it with the inputs
        /// bound to the root's arguments by name, and returns the root's Out arguments. An
        /// exception that faults the workflow is thrown again here.
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            if (workflow == null)
            {
                throw new ArgumentNullException("workflow");
            }
            List<ValidationError> errors = WorkflowTree.Process(workflow, true);
            if (WorkflowTree.HasErrors(errors))
            {
                throw new InvalidWorkflowException(WorkflowTree.Describe(errors));
            }
            WorkflowExecutor executor = new WorkflowExecutor(workflow, inputs);
            executor.Run();
            if (executor.Fault != null)
            {
                ExceptionDispatchInfo.Capture(executor.Fault).Throw();
            }
            return executor.Outputs;
        }
    }
}
