/*
 * A sealed, serializable ApplicationException with only the four standard constructors. The last
 * one is used by the formatter to restore the message and inner exception on deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.Threading
{
	[Serializable]
	public sealed class WorkItemTimeoutException : ApplicationException
	{
		public WorkItemTimeoutException() {}
		public WorkItemTimeoutException(String message) : base(message) {}
		public WorkItemTimeoutException(String message, Exception e) : base(message, e) {}
		public WorkItemTimeoutException(SerializationInfo si, StreamingContext sc) : base(si, sc) {}
	}
}
