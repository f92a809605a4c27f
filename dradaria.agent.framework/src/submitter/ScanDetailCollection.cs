using System;
using System.Collections.Generic;
using System.Text;

namespace dradaria.agent.framework.submitter
{
    /// <summary>
    /// The details a status service gathers in one scan, keyed by the service's detail names
    /// (T), in the order they were first set.
    /// </summary>
    public class ScanDetailCollection<T> : Dictionary<T, object>
    {
        /// <summary>
        /// One "key = value" line per detail, for the log.
        /// </summary>
        public string PrintContentsToString()
        {
            StringBuilder contents = new StringBuilder();
            foreach (KeyValuePair<T, object> detail in this)
            {
                contents.AppendFormat("{0} = {1}", detail.Key, detail.Value ?? "(null)").AppendLine();
            }
            return contents.ToString();
        }
    }
}
