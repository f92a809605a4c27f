/*
 * A sealed, serializable ApplicationException with no extra state. The constructor taking
 * SerializationInfo lets the formatter rebuild it when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.Threading
{
	[Serializable]
	public sealed class WorkItemCancelException : ApplicationException
	{
		public WorkItemCancelException() {}

		public WorkItemCancelException(String message) : base(message) {}

		public WorkItemCancelException(String message, Exception e) : base(message, e) {}

		public WorkItemCancelException(SerializationInfo si, StreamingContext sc) : base(si, sc) {}
	}
}
