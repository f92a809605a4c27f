// Stand-in for the WF4 runtime (System.Activities.WorkflowDataContext): the variables and root
// arguments in an activity's scope, as properties by name.
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Activities
{
    public sealed class WorkflowDataContext : CustomTypeDescriptor
    {
        private readonly LocationEnvironment environment;

        internal WorkflowDataContext(LocationEnvironment environment)
        {
            this.environment = environment;
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
            foreach (KeyValuePair<string, Location> name in environment.VisibleNames())
            {
                properties.Add(new LocationPropertyDescriptor(name.Key, name.Value));
            }
            return new PropertyDescriptorCollection(properties.ToArray(), true);
        }
    }
}
