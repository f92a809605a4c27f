// Stand-in for WMI (System.Management.ManagementNamedValueCollection): context values handed to a
// WMI provider with a connection.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementNamedValueCollection
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, object value)
        {
            _values[name] = value;
        }

        public object this[string name]
        {
            get
            {
                object value;
                return _values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
