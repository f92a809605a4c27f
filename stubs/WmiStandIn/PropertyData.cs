// Stand-in for WMI (System.Management.PropertyData): one property of a WMI object.
namespace System.Management
{
    public class PropertyData
    {
        private readonly string _name;
        private readonly object _value;
        private readonly CimType _type;

        internal PropertyData(string name, object value, CimType type)
        {
            _name = name;
            _value = value;
            _type = type;
        }

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
        }

        public CimType Type
        {
            get { return _type; }
        }

        public bool IsArray
        {
            // Follows the value, so null is false; WMI checks the declared type.
            get { return _value is Array; }
        }
    }
}
