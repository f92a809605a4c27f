// Stand-in for WMI (System.Management.ManagementObjectCollection): the instances a query returned.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Wraps the query's instance list. Dispose drops it, after which Count and enumeration throw
    /// ObjectDisposedException.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get { return Objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }

        /// <summary>
        /// Releases the instances; the collection cannot be read afterwards.
        /// </summary>
        public void Dispose()
        {
            _objects = null;
        }

        private List<ManagementObject> Objects
        {
            get
            {
                if (_objects == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return _objects;
            }
        }
    }
}
