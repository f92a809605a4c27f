/*
 * Exception that UpdateService.Hello and Download throw when the CacheRoot directory does not
 * exist.
 */
using System;
using System.Runtime.Serialization;

namespace NUSPublic
{
  /// <summary>
  /// The caching location is not present on disk.
  /// </summary>
  [Serializable]
  public class CachingLocationNotPresentException : Exception
  {
    public CachingLocationNotPresentException() : base("The caching location is not present on disk")
    {
    }

    public CachingLocationNotPresentException(string message) : base(message)
    {
    }

    /// <summary>
    /// Deserialization constructor, needed to rebuild the exception when it is passed back over a
    /// Remoting call.
    /// </summary>
    protected CachingLocationNotPresentException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
