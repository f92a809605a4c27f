// Stand-in for WMI (System.Management.ManagementObjectSearcher): runs a WQL query against a scope.
// Queries are answered from this machine's live state (see LocalInstances); a class that is not
// served gives an empty collection.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private ManagementScope _scope;
        private ObjectQuery _query;

        public ManagementObjectSearcher(ObjectQuery query)
            : this(new ManagementScope(), query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope ?? new ManagementScope();
            _query = query;
        }

        public ManagementScope Scope
        {
            get { return _scope; }
            set { _scope = value ?? new ManagementScope(); }
        }

        public ObjectQuery Query
        {
            get { return _query; }
            set { _query = value; }
        }

        /// <summary>
        /// Connects the scope if needed, then returns the instances of the class that match the
        /// WHERE clause, holding only the selected properties.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!_scope.IsConnected)
            {
                _scope.Connect();
            }
            WqlSelect select = WqlSelect.Parse(_query == null ? null : _query.QueryString);
            List<ManagementObject> result = new List<ManagementObject>();
            List<ManagementObject> instances = LocalInstances.Get(select.ClassName);
            if (instances != null)
            {
                foreach (ManagementObject instance in instances)
                {
                    if (select.Matches(instance))
                    {
                        result.Add(select.Project(instance));
                    }
                }
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
            _query = null;
        }
    }
}
