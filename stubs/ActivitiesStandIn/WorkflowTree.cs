// Stand-in for the WF4 runtime: prepares a workflow for a run or a validation. It asks every activity
// of the tree for its metadata, checks the required arguments and runs the constraints.
using System.Collections.Generic;
using System.Activities.Validation;
using System.Text;

namespace System.Activities
{
    internal static class WorkflowTree
    {
        /// <summary>
        /// Caches the metadata of the tree (an activity whose metadata is already cached keeps it)
        /// and returns the errors and warnings found.
        /// </summary>
        public static List<ValidationError> Process(Activity root, bool runConstraints)
        {
            List<ValidationError> errors = new List<ValidationError>();
            List<Activity> activities = new List<Activity>();
            Visit(root, null, "1", errors, activities);
            if (runConstraints)
            {
                foreach (Activity activity in activities)
                {
                    foreach (Constraint constraint in activity.Constraints)
                    {
                        errors.AddRange(RunConstraint(constraint, activity));
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// The message of an InvalidWorkflowException for the errors (warnings are left out).
        /// </summary>
        public static string Describe(List<ValidationError> errors)
        {
            StringBuilder message = new StringBuilder("The following errors were encountered while processing the workflow tree:");
            foreach (ValidationError error in errors)
            {
                if (!error.IsWarning)
                {
                    message.Append("\r\n'").Append(error.Source == null ? string.Empty : error.Source.DisplayName).Append("': ").Append(error.Message);
                }
            }
            return message.ToString();
        }

        public static bool HasErrors(List<ValidationError> errors)
        {
            return errors.Exists(error => !error.IsWarning);
        }

        private static void Visit(Activity activity, Activity parent, string id, List<ValidationError> errors, List<Activity> activities)
        {
            if (activities.Contains(activity))
            {
                return;
            }
            activity.Parent = parent;
            activity.Id = id;
            if (!activity.IsMetadataCached)
            {
                activity.CacheMetadataForRun();
            }
            activities.Add(activity);

            foreach (ValidationError error in activity.MetadataErrors)
            {
                error.Source = activity;
                errors.Add(error);
            }
            foreach (RuntimeArgument argument in activity.RuntimeArguments)
            {
                if (argument.IsRequired && (argument.BoundArgument == null || argument.BoundArgument.Expression == null))
                {
                    ValidationError error = new ValidationError("Value for a required activity argument '" + argument.Name + "' was not supplied.", false, argument.Name);
                    error.Source = activity;
                    errors.Add(error);
                }
            }

            int index = 1;
            foreach (Activity child in activity.Children)
            {
                Visit(child, activity, id + "." + index++, errors, activities);
            }
            foreach (Activity child in activity.ImplementationChildren)
            {
                Visit(child, activity, id + "." + index++, errors, activities);
            }
            foreach (ActivityDelegate activityDelegate in activity.Delegates)
            {
                if (activityDelegate.Handler != null)
                {
                    Visit(activityDelegate.Handler, activity, id + "." + index++, errors, activities);
                }
            }
        }

        /// <summary>
        /// Runs a constraint's body as a small workflow of its own, with the activity under
        /// validation and the chain of its parents.
        /// </summary>
        private static List<ValidationError> RunConstraint(Constraint constraint, Activity target)
        {
            List<Activity> parents = new List<Activity>();
            for (Activity parent = target.Parent; parent != null; parent = parent.Parent)
            {
                parents.Add(parent);
            }

            List<ValidationError> constraintErrors = Process(constraint, false);
            if (HasErrors(constraintErrors))
            {
                throw new InvalidWorkflowException(Describe(constraintErrors));
            }
            WorkflowExecutor executor = new WorkflowExecutor(constraint, null);
            executor.ConstraintTarget = target;
            executor.ConstraintContext = new ValidationContext(parents);
            executor.Run();
            if (executor.Fault != null)
            {
                throw new InvalidOperationException("The constraint of '" + target.DisplayName + "' failed: " + executor.Fault.Message, executor.Fault);
            }
            return executor.AssertionErrors;
        }
    }
}
