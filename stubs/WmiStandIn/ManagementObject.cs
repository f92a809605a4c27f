// Stand-in for WMI (System.Management.ManagementObject): an instance returned by a query.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, List<PropertyData> properties)
            : base(className, properties)
        {
        }

        /// <summary>
        /// Runs a method of the instance; its out parameters are written into args.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return LocalInstances.InvokeMethod(this, methodName, args);
        }
    }
}
