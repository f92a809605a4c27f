/*
 * Carries the bytes of one TCP connection to the target over HTTP requests to the relay URL. Start
 * connects to the target, sets started and launches two background threads: RelayUp posts each
 * chunk read from the target, and RelayDown long-polls the relay and writes every body it gets
 * back to the target. Both threads share target, relayUrl, proxy and the started flag. When either
 * loop ends or fails, it calls Stop, which closes the TCP connection, so the other thread stops at
 * its next loop check or stream access.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dradaria.agent.module.tunnel_common.util;

namespace dradaria.agent.module.tunnel_target.https
{
    /// <summary>
    /// The HTTPS side of a tunnel, for networks where UDP does not get through: the bytes of a TCP
    /// connection to the target are posted to the server's relay URL ("?direction=up"), and what
    /// the UI sends is fetched from it by long polling ("?direction=down"). The relay answers 410
    /// when the UI has closed the tunnel.
    /// </summary>
    public class TargetHttpsImpl
    {
        /// <summary>
        /// Upper bound of one upload: each POST carries the bytes of a single Read from the target,
        /// at most 16 KB.
        /// </summary>
        private const int BLOCK_SIZE = 16 * 1024;
        /// <summary>
        /// Used as the timeout of every request from CreateRequest, uploads as well as polls.
        /// </summary>
        private const int POLL_TIMEOUT_MS = 120000;

        private static readonly TunnelLogger Logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(TargetHttpsImpl)));

        private TcpClient target;
        private string relayUrl;
        private IWebProxy proxy;
        /// <summary>
        /// Volatile so that when Stop clears it on one thread, the other thread's loop sees the
        /// change; it also silences the close logging after a deliberate stop.
        /// </summary>
        private volatile bool started;

        public void Start(string relay, IWebProxy webProxy, string targetHost, int targetPort)
        {
            relayUrl = relay;
            proxy = webProxy;
            // The TcpClient constructor connects at once, so a failure throws before started is
            // set or any thread exists.
            target = new TcpClient(targetHost, targetPort);
            started = true;
            new Thread(RelayUp) { Name = "HttpsTunnelUp", IsBackground = true }.Start();
            new Thread(RelayDown) { Name = "HttpsTunnelDown", IsBackground = true }.Start();
            Logger.Info("HTTPS tunnel started between " + relayUrl + " and " + targetHost + ":" + targetPort);
        }

        public bool isStarted()
        {
            return started;
        }

        public void Stop()
        {
            // Cleared before the close so that the exceptions caused by closing are not logged by
            // the relay threads.
            started = false;
            if (target != null) target.Close();
            target = null;
        }

        private HttpWebRequest CreateRequest(string direction, string method)
        {
            // Adds the direction with "&" when the relay URL already has a query, e.g. "x?id=5"
            // becomes "x?id=5&direction=down", and with "?" otherwise.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(relayUrl + (relayUrl.Contains("?") ? "&" : "?") + "direction=" + direction);
            request.Method = method;
            request.Timeout = POLL_TIMEOUT_MS;
            request.ContentType = "application/octet-stream";
            if (proxy != null) request.Proxy = proxy;
            return request;
        }

        private void RelayUp()
        {
            byte[] buffer = new byte[BLOCK_SIZE];
            try
            {
                int read;
                // A Read of 0 means the target closed its side, which ends the loop and the
                // tunnel.
                while (started && (read = target.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    HttpWebRequest request = CreateRequest("up", "POST");
                    request.ContentLength = read;
                    using (Stream body = request.GetRequestStream())
                    {
                        body.Write(buffer, 0, read);
                    }
                    // Waiting for the response before the next Read keeps the chunks in order at
                    // the relay, and closing it releases the connection.
                    request.GetResponse().Close();
                }
            }
            catch (Exception e)
            {
                if (started) Logger.Info("HTTPS tunnel closed on the way up: " + e.Message);
            }
            Stop();
        }

        private void RelayDown()
        {
            byte[] buffer = new byte[BLOCK_SIZE];
            try
            {
                while (started)
                {
                    HttpWebRequest request = CreateRequest("down", "GET");
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (Stream body = response.GetResponseStream())
                        {
                            int read;
                            // Copies one poll's body until the relay ends it; the outer loop then
                            // starts the next poll.
                            while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                target.GetStream().Write(buffer, 0, read);
                            }
                        }
                    }
                    catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
                    {
                        // A long poll with nothing to carry; ask again.
                        continue;
                    }
                }
            }
            catch (WebException e)
            {
                // Any WebException other than a timeout ends up here, e.g. the relay's 410, which
                // is logged by its status code; a failure without a response is logged by its
                // message.
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (started) Logger.Info("HTTPS tunnel closed on the way down: " + (response != null ? response.StatusCode.ToString() : e.Message));
            }
            catch (Exception e)
            {
                if (started) Logger.Info("HTTPS tunnel closed on the way down: " + e.Message);
            }
            Stop();
        }
    }
}
