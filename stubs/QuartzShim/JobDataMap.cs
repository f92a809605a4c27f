// Stands in for the Quartz.NET 1.x JobDataMap: the values handed to a job when it fires.
using System.Collections.Generic;

namespace Quartz
{
    /// <summary>
    /// Named values of a job. Reading a missing key gives null, as in Quartz 1.x.
    /// </summary>
    public class JobDataMap
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        public object this[string key]
        {
            get
            {
                object value;
                return _values.TryGetValue(key, out value) ? value : null;
            }
            set { _values[key] = value; }
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }
    }
}
