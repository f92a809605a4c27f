/*
 * Exception the server sink throws when a request arrives while its open-connection count has
 * already reached MaxConnections; it is marked serializable so it can be transported like other
 * remoting exceptions.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Activation;

namespace dradaria.agent.framework.Communication.APC
{
    #region BeginExceptions

    //Exceptions

    [Serializable]
    public class ConnectionLimitReachedException : System.Exception
    {
        public ConnectionLimitReachedException(string message) : base(message)
        {
        }

        public ConnectionLimitReachedException(string message, Exception e) : base(message, e)
        {
        }

        /// <summary>
        /// Standard serialization constructor used when the exception is rebuilt from stored data.
        /// </summary>
        public ConnectionLimitReachedException(SerializationInfo si, StreamingContext sc)
            : base(si, sc)
        {
        }

    }

    #endregion
}
