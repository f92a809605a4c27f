// Stand-in for the WF4 runtime (System.Activities.DynamicActivity): the activity a XAML document with
// x:Class loads as; its properties are the root arguments, visible by name to its implementation.
using System.Collections.ObjectModel;

namespace System.Activities
{
    public sealed class DynamicActivity : Activity
    {
        private readonly PropertyCollection properties = new PropertyCollection();
        private Activity implementation;

        public string Name { get; set; }

        public KeyedCollection<string, DynamicActivityProperty> Properties
        {
            get { return properties; }
        }

        public Func<Activity> Implementation { get; set; }

        /// <summary>
        /// Each argument property becomes a runtime argument; the implementation is the only child.
        /// </summary>
        internal override void OnCacheMetadata()
        {
            foreach (DynamicActivityProperty property in properties)
            {
                if (!typeof(Argument).IsAssignableFrom(property.Type))
                {
                    continue;
                }
                Argument argument = property.Value as Argument;
                if (argument == null)
                {
                    argument = (Argument)Activator.CreateInstance(property.Type);
                    property.Value = argument;
                }
                RuntimeArgument runtimeArgument = new RuntimeArgument(property.Name, argument.ArgumentType, argument.Direction);
                runtimeArgument.Bind(argument);
                RuntimeArguments.Add(runtimeArgument);
            }
            implementation = Implementation == null ? null : Implementation();
            if (implementation != null)
            {
                ImplementationChildren.Add(implementation);
            }
        }

        internal override void OnExecute(ActivityInstance instance, WorkflowExecutor executor)
        {
            if (implementation != null)
            {
                executor.Schedule(implementation, instance, instance.ImplementationEnvironment, null, null);
            }
        }

        /// <summary>
        /// Puts the root arguments into the scope of the implementation, by name.
        /// </summary>
        internal void DeclareProperties(ActivityInstance instance)
        {
            foreach (RuntimeArgument argument in RuntimeArguments)
            {
                Location location = instance.RuntimeArgumentLocations[argument];
                instance.ImplementationEnvironment.Declare(argument.BoundArgument, argument.Name, location);
            }
        }

        private sealed class PropertyCollection : KeyedCollection<string, DynamicActivityProperty>
        {
            protected override string GetKeyForItem(DynamicActivityProperty item)
            {
                return item.Name;
            }
        }
    }
}
