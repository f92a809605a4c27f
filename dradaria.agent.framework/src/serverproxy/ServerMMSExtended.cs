using System;
using System.Net;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// Server web service proxy used by ServerProxy. It sends every call on a fresh connection,
    /// so a connection the server or a proxy has closed between two calls is never reused.
    /// </summary>
    public class ServerMMSExtended : ServerMMSService
    {
        /// <summary>
        /// Gets the request from the base class and turns off connection reuse. ServerProxy keeps
        /// one client for the life of the process and switches its proxy after network errors;
        /// a pooled connection would keep the old route and fail again.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.KeepAlive = false;
            }
            return request;
        }
    }
}
