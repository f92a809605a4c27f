// Stand-in for the WF4 runtime (System.Activities.NativeActivityMetadata): what a native activity
// declares about itself in CacheMetadata.
using System.Collections.ObjectModel;
using System.Activities.Validation;

namespace System.Activities
{
    /// <summary>
    /// This stub lacks members that the WF4 struct has, such as AddArgument,
    /// AddImplementationChild, AddImportedChild and SetDelegatesCollection, so here arguments reach
    /// the activity only through SetArgumentsCollection.
    /// </summary>
    public struct NativeActivityMetadata
    {
        private readonly Activity activity;

        internal NativeActivityMetadata(Activity activity)
        {
            this.activity = activity;
        }

        public void AddValidationError(string validationErrorMessage)
        {
            AddValidationError(new ValidationError(validationErrorMessage));
        }

        public void AddValidationError(ValidationError validationError)
        {
            activity.MetadataErrors.Add(validationError);
        }

        public void AddChild(Activity child)
        {
            if (child != null)
            {
                activity.Children.Add(child);
            }
        }

        public void AddDelegate(ActivityDelegate activityDelegate)
        {
            if (activityDelegate != null)
            {
                activity.Delegates.Add(activityDelegate);
            }
        }

        public void AddImplementationVariable(Variable variable)
        {
            activity.ImplementationVariables.Add(variable);
        }

        public void SetVariablesCollection(Collection<Variable> variables)
        {
            activity.PublicVariables.Clear();
            activity.PublicVariables.AddRange(variables);
        }

        public void SetChildrenCollection(Collection<Activity> children)
        {
            activity.Children.Clear();
            foreach (Activity child in children)
            {
                if (child != null)
                {
                    activity.Children.Add(child);
                }
            }
        }

        public void SetArgumentsCollection(Collection<RuntimeArgument> arguments)
        {
            activity.RuntimeArguments.Clear();
            activity.RuntimeArguments.AddRange(arguments);
        }

        public void Bind(Argument binding, RuntimeArgument argument)
        {
            argument.Bind(binding);
        }
    }
}
