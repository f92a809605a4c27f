// Stand-in for WMI (System.Management.ManagementBaseObject): an instance of a WMI class with its
// property values.
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Keeps a class name with its properties wrapped in a PropertyDataCollection. The indexer and
    /// GetPropertyValue both read a property's Value by name, and ToString lists Name=value pairs.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly string _className;
        private readonly PropertyDataCollection _properties;

        internal ManagementBaseObject(string className, List<PropertyData> properties)
        {
            _className = className;
            _properties = new PropertyDataCollection(properties);
        }

        internal string ClassName
        {
            get { return _className; }
        }

        public PropertyDataCollection Properties
        {
            get { return _properties; }
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            return _properties[propertyName].Value;
        }

        /// <summary>
        /// The class and its property values, e.g. "Win32_Service: Name=x, State=Running".
        /// </summary>
        public override string ToString()
        {
            List<string> values = new List<string>();
            foreach (PropertyData property in _properties)
            {
                string text = Convert.ToString(property.Value);
                if (property.Value is Array)
                {
                    List<string> items = new List<string>();
                    foreach (object item in (Array)property.Value)
                    {
                        items.Add(Convert.ToString(item));
                    }
                    text = string.Join(",", items.ToArray());
                }
                values.Add(property.Name + "=" + text);
            }
            return _className + ": " + string.Join(", ", values.ToArray());
        }
    }
}
