/*
 * Exception meaning a needed file is being updated; it carries either its fixed default message or
 * one the caller gives.
 */
using System;
using System.Runtime.Serialization;

namespace NUSPublic
{
  /// <summary>
  /// The needed file is being updated.
  /// </summary>
  [Serializable]
  public class NeededFileIsUpdatingException : Exception
  {
    public NeededFileIsUpdatingException() : base("The needed file is being updated")
    {
    }

    public NeededFileIsUpdatingException(string message) : base(message)
    {
    }

    /// <summary>
    /// Deserialization constructor, needed when the exception is serialized, as across a Remoting
    /// call.
    /// </summary>
    protected NeededFileIsUpdatingException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
