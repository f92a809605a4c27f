// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Thrown when an update, group or computer the call names is not on the server.
    /// </summary>
    public class WsusObjectNotFoundException : Exception
    {
        public WsusObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
