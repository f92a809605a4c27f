// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Thrown when a call passes an identifier the server cannot use.
    /// </summary>
    public class WsusInvalidDataException : Exception
    {
        public WsusInvalidDataException(string message) : base(message)
        {
        }
    }
}
