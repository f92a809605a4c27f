// Stands in for the management server: one SOAP call received, its arguments and its results.
using System.Collections.Generic;

namespace ManagementServer
{
    /// <summary>
    /// The arguments of a received call by parameter name, and the results the handler sets by
    /// the names of the proxy's return value and out parameters.
    /// </summary>
    public class SoapCall
    {
        private readonly Dictionary<string, object> arguments;
        private readonly Dictionary<string, object> results = new Dictionary<string, object>();

        public SoapCall(SoapOperation operation, Dictionary<string, object> arguments)
        {
            this.Operation = operation;
            this.arguments = arguments;
        }

        public SoapOperation Operation { get; private set; }

        public string Name
        {
            get { return this.Operation.RequestName; }
        }

        public IDictionary<string, object> Arguments
        {
            get { return this.arguments; }
        }

        public T Arg<T>(string name)
        {
            object value;
            return this.arguments.TryGetValue(name, out value) && value != null ? (T)value : default(T);
        }

        /// <summary>
        /// Sets the return value (named like the proxy method plus "Result") or an out parameter.
        /// </summary>
        public void Set(string name, object value)
        {
            this.results[name] = value;
        }

        public object Result(string name)
        {
            object value;
            return this.results.TryGetValue(name, out value) ? value : null;
        }
    }
}
