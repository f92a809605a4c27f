using System;
using System.Runtime.Serialization;

namespace NUSPublic
{
  /// <summary>
  /// The caching location does not hold the file.
  /// </summary>
  [Serializable]
  public class InvalidLocationException : Exception
  {
    public InvalidLocationException() : base("The caching location does not hold the file")
    {
    }

    public InvalidLocationException(string message) : base(message)
    {
    }

    protected InvalidLocationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
