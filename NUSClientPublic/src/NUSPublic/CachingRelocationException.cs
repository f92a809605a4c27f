/*
 * Exception meaning the caching location is being moved; it carries either its fixed default
 * message or one the caller gives.
 */
using System;
using System.Runtime.Serialization;

namespace NUSPublic
{
  /// <summary>
  /// The caching location is being moved.
  /// </summary>
  [Serializable]
  public class CachingRelocationException : Exception
  {
    public CachingRelocationException() : base("The caching location is being moved")
    {
    }

    public CachingRelocationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Deserialization constructor, needed when the exception is serialized, as across a Remoting
    /// call.
    /// </summary>
    protected CachingRelocationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
