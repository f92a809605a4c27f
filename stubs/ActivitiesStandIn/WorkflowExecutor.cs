// Stand-in for the WF4 runtime: the scheduler that runs one workflow instance. Work items are taken
// last-in first-out; an activity closes when its Execute has returned and its scheduled children
// have all closed, and then its parent's completion callback runs.
using System.Collections.Generic;
using System.Activities.Validation;

namespace System.Activities
{
    internal sealed class WorkflowExecutor
    {
        private readonly Stack<Action> workItems = new Stack<Action>();
        private readonly Activity root;
        private readonly IDictionary<string, object> inputs;
        private ActivityInstance rootInstance;
        private int lastInstanceId;

        public WorkflowExecutor(Activity root, IDictionary<string, object> inputs)
        {
            this.root = root;
            this.inputs = inputs ?? new Dictionary<string, object>();
            AssertionErrors = new List<ValidationError>();
        }

        /// <summary>
        /// The activity a constraint run validates, and the context it is validated in.
        /// </summary>
        public Activity ConstraintTarget { get; set; }

        public ValidationContext ConstraintContext { get; set; }

        /// <summary>
        /// Errors reported by AssertValidation during a constraint run.
        /// </summary>
        public List<ValidationError> AssertionErrors { get; private set; }

        /// <summary>
        /// The exception that faulted the workflow.
        /// </summary>
        public Exception Fault { get; private set; }

        public IDictionary<string, object> Outputs { get; private set; }

        /// <summary>
        /// Checks the root inputs against the root's In arguments, then runs the workflow on the
        /// calling thread until it closes or faults.
        /// </summary>
        public void Run()
        {
            CheckInputs();
            rootInstance = Schedule(root, null, new LocationEnvironment(null), null, null);
            while (workItems.Count > 0 && Fault == null)
            {
                workItems.Pop()();
            }
            // A root that is still executing when no work is left makes this stub throw at once.
            // WF4 is different: the instance goes idle, and WorkflowInvoker waits, for example for
            // a Delay's timer, until its timeout runs out.
            if (Fault == null && rootInstance.State == ActivityInstanceState.Executing)
            {
                throw new InvalidOperationException("The workflow '" + root.DisplayName + "' has no more work but its root activity did not complete.");
            }
            if (rootInstance.State == ActivityInstanceState.Closed)
            {
                Outputs = rootInstance.GetOutputs();
            }
        }

        public ActivityInstance Schedule(Activity activity, ActivityInstance parent, LocationEnvironment declaringEnvironment, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            ActivityInstance instance = new ActivityInstance(activity, (++lastInstanceId).ToString(), parent, declaringEnvironment, onCompleted, onFaulted);
            if (parent != null)
            {
                parent.ChildCount++;
            }
            workItems.Push(() => Execute(instance));
            return instance;
        }

        private void CheckInputs()
        {
            List<string> unknown = new List<string>();
            foreach (string name in inputs.Keys)
            {
                bool found = false;
                foreach (RuntimeArgument argument in root.RuntimeArguments)
                {
                    if (argument.Name == name && argument.Direction != ArgumentDirection.Out)
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    unknown.Add(name);
                }
            }
            if (unknown.Count > 0)
            {
                throw new ArgumentException("The values provided for the root activity's arguments did not satisfy the root activity's requirements:\r\n'" + root.DisplayName + "': The following keys from the input dictionary do not map to arguments and must be removed: " + string.Join(", ", unknown) + ".  Please note that argument names are case sensitive.", "inputs");
            }
        }

        private void Execute(ActivityInstance instance)
        {
            if (!instance.IsInLiveScope)
            {
                instance.State = ActivityInstanceState.Canceled;
                return;
            }
            try
            {
                instance.Initialize(this, instance == rootInstance ? inputs : null);
                instance.Activity.OnExecute(instance, this);
            }
            catch (Exception exception)
            {
                OnFault(instance, exception, instance);
                return;
            }
            if (instance.ChildCount == 0 && instance.State == ActivityInstanceState.Executing)
            {
                Complete(instance);
            }
        }

        private void Complete(ActivityInstance instance)
        {
            instance.State = ActivityInstanceState.Closed;
            ActivityInstance parent = instance.Parent;
            if (parent != null)
            {
                workItems.Push(() => OnChildCompleted(parent, instance));
            }
        }

        private void OnChildCompleted(ActivityInstance parent, ActivityInstance child)
        {
            if (parent.State != ActivityInstanceState.Executing)
            {
                return;
            }
            parent.ChildCount--;
            if (child.OnCompleted != null)
            {
                try
                {
                    child.OnCompleted(new NativeActivityContext(this, parent), child);
                }
                catch (Exception exception)
                {
                    OnFault(parent, exception, parent);
                    return;
                }
            }
            if (parent.ChildCount == 0 && parent.State == ActivityInstanceState.Executing)
            {
                Complete(parent);
            }
        }

        /// <summary>
        /// A fault goes up to the parent's fault callback; unless that handles it, the parent faults
        /// too, and a fault that reaches the root ends the run.
        /// </summary>
        private void OnFault(ActivityInstance instance, Exception exception, ActivityInstance source)
        {
            instance.State = ActivityInstanceState.Faulted;
            ActivityInstance parent = instance.Parent;
            if (parent == null)
            {
                Fault = exception;
                return;
            }
            parent.ChildCount--;
            if (instance.OnFaulted != null && parent.State == ActivityInstanceState.Executing)
            {
                NativeActivityFaultContext faultContext = new NativeActivityFaultContext(this, parent);
                try
                {
                    instance.OnFaulted(faultContext, exception, source);
                }
                catch (Exception callbackException)
                {
                    OnFault(parent, callbackException, parent);
                    return;
                }
                if (faultContext.IsFaultHandled)
                {
                    if (parent.ChildCount == 0)
                    {
                        Complete(parent);
                    }
                    return;
                }
            }
            OnFault(parent, exception, source);
        }
    }
}
