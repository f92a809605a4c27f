/*
 * Remoting channel sinks that gate server requests by a shared key and a connection cap. The
 * client sink writes its key into the AuthenticationKey transport header on every request. Under
 * one lock, the server sink reads that header, checks the cap, checks the key unless Anonymous is
 * set, and counts the request as open until ProcessResponse counts it closed.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.IO;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Activation;

namespace dradaria.agent.framework.Communication.APC
{
    #region BeginBranovikSinks
    
    //BranovikSinks

    public class BranovikServerSink : BaseCustomSink
    {
        /// <summary>
        /// Upper bound on requests counted as open at once; because the test is connectionCount
        /// &lt; MaxConnections, with 5 the sixth concurrent request is rejected.
        /// </summary>
        public int MaxConnections = 5;

        private int connectionCount;
        private object authenticationKeyLock = new object();
        private object connectionCountLock = new object();

        public bool Anonymous;
        private string authenticationKey;

        public int ConenctionCount
        {
            get { return connectionCount; }
        }

        public string AuthenticationKey
        {
            get
            {
                lock (authenticationKeyLock)
                {
                    return authenticationKey;
                }
            }
            set
            {
                lock (authenticationKeyLock)
                {
                    authenticationKey = value;
                }
            }
        }

        protected override void ProcessRequest(IMessage message, ITransportHeaders headers, ref Stream stream, ref object state)
        {
            lock (connectionCountLock)
            {
                if (connectionCount < MaxConnections)
                {
                    if (!Anonymous)
                    {
                        string key = headers["AuthenticationKey"] as string;
                        {
                            // Rejects a missing or differing key, compared case-sensitively, and
                            // rejects every key while the configured AuthenticationKey is null or
                            // empty, so a non-anonymous sink needs a key set before it accepts
                            // anything.
                            if (string.Compare(key, AuthenticationKey, false) != 0 || string.IsNullOrEmpty(AuthenticationKey))
                            {
                                throw new RemotingException("Invalid authentication key");
                            }
                        }
                    }
                    // Reached only after both checks pass, so rejected requests never raise the
                    // count.
                    connectionCount++;
                }
                else
                {
                    Console.WriteLine("Rejected connection");
                    throw new ConnectionLimitReachedException("Too many connections");
                }
            }
        }

        protected override void ProcessResponse(IMessage message, ITransportHeaders headers, ref Stream stream, object state)
        {
            lock (connectionCountLock)
            {
                // Pairs with the increment in ProcessRequest, freeing one slot per completed
                // response.
                connectionCount--;
            }
        }
    }

    public class BranovikClientSink : BaseCustomSink
    {
        public string AuthenticationKey;

        protected override void ProcessRequest(IMessage message, ITransportHeaders headers, ref Stream stream, ref object state)
        {
            headers["AuthenticationKey"] = AuthenticationKey;
        }
    }

    #endregion
}
