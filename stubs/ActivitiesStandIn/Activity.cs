// Stand-in for the WF4 runtime (System.Activities.Activity): the base of every activity, with the
// metadata the runtime caches for it before a run.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Activities.Validation;
using System.Reflection;

namespace System.Activities
{
    public abstract class Activity
    {
        private string displayName;
        private readonly Collection<Constraint> constraints = new Collection<Constraint>();

        // Metadata filled by CacheMetadata before every run or validation.
        internal readonly List<RuntimeArgument> RuntimeArguments = new List<RuntimeArgument>();
        internal readonly List<Activity> Children = new List<Activity>();
        internal readonly List<Activity> ImplementationChildren = new List<Activity>();
        internal readonly List<ActivityDelegate> Delegates = new List<ActivityDelegate>();
        internal readonly List<Variable> PublicVariables = new List<Variable>();
        internal readonly List<Variable> ImplementationVariables = new List<Variable>();
        internal readonly List<ValidationError> MetadataErrors = new List<ValidationError>();
        internal Activity Parent;
        internal string Id;

        /// <summary>
        /// Set once CacheMetadata has run without errors; the metadata is then kept for later runs.
        /// </summary>
        internal bool IsMetadataCached;

        // Argument properties found null by the reflected metadata, with the empty argument bound in
        // their place; the properties are given those arguments once CacheMetadata has returned.
        private readonly List<KeyValuePair<PropertyInfo, Argument>> emptyBindings = new List<KeyValuePair<PropertyInfo, Argument>>();


        /// <summary>
        /// Defaults to the type name ("Assign&lt;Int32&gt;" for a generic type) until set.
        /// </summary>
        public string DisplayName
        {
            get { return displayName ?? DefaultDisplayName(GetType()); }
            set { displayName = value; }
        }

        public Collection<Constraint> Constraints
        {
            get { return constraints; }
        }

        public override string ToString()
        {
            return Id + ": " + DisplayName;
        }

        /// <summary>
        /// Clears the metadata and asks the activity for it again. Argument properties that were
        /// null get their empty argument afterwards, so CacheMetadata itself still sees them null.
        /// </summary>
        internal void CacheMetadataForRun()
        {
            RuntimeArguments.Clear();
            Children.Clear();
            ImplementationChildren.Clear();
            Delegates.Clear();
            PublicVariables.Clear();
            ImplementationVariables.Clear();
            MetadataErrors.Clear();
            emptyBindings.Clear();
            OnCacheMetadata();
            foreach (KeyValuePair<PropertyInfo, Argument> binding in emptyBindings)
            {
                if (binding.Key.GetValue(this, null) == null)
                {
                    binding.Key.SetValue(this, binding.Value, null);
                }
            }
            IsMetadataCached = MetadataErrors.Count == 0;
        }

        /// <summary>
        /// Activities that are not native (expressions, the policy root) take the reflected metadata.
        /// </summary>
        internal virtual void OnCacheMetadata()
        {
            ReflectMetadata();
        }

        /// <summary>
        /// Runs the activity's own work when the scheduler reaches its instance.
        /// </summary>
        internal abstract void OnExecute(ActivityInstance instance, WorkflowExecutor executor);

        /// <summary>
        /// The default metadata of an activity: each public argument property becomes a runtime
        /// argument (a property left null is bound to an empty argument of its type), and public
        /// activity, activity collection, delegate and variable collection properties become
        /// children, delegates and variables.
        /// </summary>
        internal void ReflectMetadata()
        {
            List<RuntimeArgument> arguments = new List<RuntimeArgument>();
            List<Activity> children = new List<Activity>();
            List<ActivityDelegate> delegates = new List<ActivityDelegate>();
            List<Variable> variables = new List<Variable>();

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || IsRuntimeProperty(property))
                {
                    continue;
                }

                Type propertyType = property.PropertyType;
                object value = property.GetValue(this, null);
                if (typeof(Argument).IsAssignableFrom(propertyType))
                {
                    Argument argument = (Argument)value;
                    if (argument == null && property.CanWrite && propertyType.IsGenericType && !propertyType.IsAbstract)
                    {
                        argument = (Argument)Activator.CreateInstance(propertyType);
                        emptyBindings.Add(new KeyValuePair<PropertyInfo, Argument>(property, argument));
                    }
                    if (argument == null)
                    {
                        continue;
                    }
                    bool isRequired = property.IsDefined(typeof(RequiredArgumentAttribute), true);
                    RuntimeArgument runtimeArgument = new RuntimeArgument(property.Name, argument.ArgumentType, argument.Direction, isRequired);
                    runtimeArgument.Bind(argument);
                    arguments.Add(runtimeArgument);
                }
                else if (typeof(Activity).IsAssignableFrom(propertyType))
                {
                    if (value != null)
                    {
                        children.Add((Activity)value);
                    }
                }
                else if (typeof(IEnumerable<Activity>).IsAssignableFrom(propertyType))
                {
                    if (value != null)
                    {
                        foreach (Activity child in (IEnumerable<Activity>)value)
                        {
                            if (child != null)
                            {
                                children.Add(child);
                            }
                        }
                    }
                }
                else if (typeof(ActivityDelegate).IsAssignableFrom(propertyType))
                {
                    if (value != null)
                    {
                        delegates.Add((ActivityDelegate)value);
                    }
                }
                else if (typeof(IEnumerable<Variable>).IsAssignableFrom(propertyType))
                {
                    if (value != null)
                    {
                        variables.AddRange((IEnumerable<Variable>)value);
                    }
                }
            }

            RuntimeArguments.Clear();
            RuntimeArguments.AddRange(arguments);
            Children.Clear();
            Children.AddRange(children);
            Delegates.Clear();
            Delegates.AddRange(delegates);
            PublicVariables.Clear();
            PublicVariables.AddRange(variables);
        }

        /// <summary>
        /// Properties of the runtime's own base classes are not metadata of the activity; Result is
        /// added separately by the activity with a result.
        /// </summary>
        private static bool IsRuntimeProperty(PropertyInfo property)
        {
            Type declaring = property.DeclaringType;
            if (declaring == typeof(Activity) || declaring == typeof(ActivityWithResult))
            {
                return true;
            }
            return declaring.IsGenericType && declaring.GetGenericTypeDefinition() == typeof(Activity<>);
        }

        internal static string DefaultDisplayName(Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }
            string name = type.Name.Substring(0, type.Name.IndexOf('`'));
            List<string> arguments = new List<string>();
            foreach (Type argument in type.GetGenericArguments())
            {
                arguments.Add(DefaultDisplayName(argument));
            }
            return name + "<" + string.Join(",", arguments) + ">";
        }
    }
}
