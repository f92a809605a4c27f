// Stand-in for the WF4 runtime: one named location of a WorkflowDataContext, read and written through
// the property descriptor.
using System.ComponentModel;

namespace System.Activities
{
    internal sealed class LocationPropertyDescriptor : PropertyDescriptor
    {
        private readonly Location location;

        public LocationPropertyDescriptor(string name, Location location)
            : base(name, new Attribute[0])
        {
            this.location = location;
        }

        public override Type ComponentType
        {
            get { return typeof(WorkflowDataContext); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return location.LocationType; }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            return location.Value;
        }

        /// <summary>
        /// Resetting gives the location the default value of its type.
        /// </summary>
        public override void ResetValue(object component)
        {
            location.Value = location.LocationType.IsValueType ? Activator.CreateInstance(location.LocationType) : null;
        }

        public override void SetValue(object component, object value)
        {
            location.Value = value;
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
