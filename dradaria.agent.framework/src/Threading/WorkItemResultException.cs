/*
 * A sealed ApplicationException carrying no extra fields. Marked Serializable, with the standard
 * serialization constructor, so it can be transported through serialization and rebuilt on the
 * other side.
 */
using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.Threading
{

    [Serializable]
    public sealed class WorkItemResultException : ApplicationException
    {
        public WorkItemResultException() { }
        public WorkItemResultException(String message) : base(message) { }
        public WorkItemResultException(String message, Exception e) : base(message, e) { }
        public WorkItemResultException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }
    }
}
