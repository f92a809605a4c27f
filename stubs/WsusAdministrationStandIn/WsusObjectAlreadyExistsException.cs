// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Thrown when a group or computer to create already exists on the server.
    /// </summary>
    public class WsusObjectAlreadyExistsException : Exception
    {
        public WsusObjectAlreadyExistsException(string message) : base(message)
        {
        }
    }
}
