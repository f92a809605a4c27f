// Stand-in for WMI (System.Management.PropertyDataCollection): the properties of a WMI object,
// looked up by name without regard to case as WMI does.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public int Count
        {
            get { return _properties.Count; }
        }

        /// <summary>
        /// Throws ManagementException (NotFound) for a property the object does not have.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                foreach (PropertyData property in _properties)
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return property;
                    }
                }
                throw new ManagementException(ManagementStatus.NotFound, "Not found");
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _properties.GetEnumerator();
        }
    }
}
