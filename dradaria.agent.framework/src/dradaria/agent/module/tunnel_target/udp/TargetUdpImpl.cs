/*
 * Relays a TCP connection to the target over UDP with a remote peer. One socket, bound once by
 * Bind, serves every step: DiscoverPublicEndpoint sends a STUN binding request from it, so the
 * public address it learns belongs to this socket, and Start then waits on the same socket for the
 * peer. After Start, two background threads share the udp, target, peer and started fields, one
 * copying datagrams into the TCP stream and the other copying TCP reads into datagrams. When
 * either thread ends, or another caller calls Stop, Stop clears started and closes both sockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dradaria.agent.module.tunnel_common.util;

namespace dradaria.agent.module.tunnel_target.udp
{
    /// <summary>
    /// The UDP side of a tunnel: a UDP socket whose public address is learnt from a STUN server and
    /// sent to the UI, and which, once started, relays between the UI's peer and a TCP connection
    /// to the target.
    /// </summary>
    public class TargetUdpImpl
    {
        /// <summary>
        /// Each read from the target becomes one datagram, so the TCP stream is sent in pieces of
        /// at most 1200 bytes.
        /// </summary>
        private const int DATAGRAM_SIZE = 1200;
        private const int STUN_TIMEOUT_MS = 3000;
        private const int PEER_WAIT_MS = 30000;

        private static readonly TunnelLogger Logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(TargetUdpImpl)));

        private UdpClient udp;
        private TcpClient target;
        private IPEndPoint peer;
        private volatile bool started;

        /// <summary>
        /// Opens the UDP socket on a free port, once.
        /// </summary>
        public IPEndPoint Bind()
        {
            // Binding only once keeps the port that was published to the UI the same port that
            // Start later listens on.
            if (udp == null)
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            }
            return (IPEndPoint)udp.Client.LocalEndPoint;
        }

        /// <summary>
        /// Asks the STUN server ("host:port") which public address and port the socket is seen
        /// from (RFC 5389 binding request). Null when no STUN server is given or it does not answer.
        /// </summary>
        public IPEndPoint DiscoverPublicEndpoint(string stunEndpoint)
        {
            if (string.IsNullOrEmpty(stunEndpoint))
            {
                return null;
            }
            Bind();
            string[] parts = stunEndpoint.Split(':');
            // If the string has no port, the standard STUN port 3478 is used.
            int port = parts.Length > 1 ? int.Parse(parts[1]) : 3478;
            byte[] request = new byte[20];
            // The header is message type 0x0001 (binding request) and a zero length, then the
            // magic cookie in bytes 4–7 and a random 12-byte transaction id in bytes 8–19.
            request[1] = 0x01;
            request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42;
            byte[] transaction = new byte[12];
            new Random().NextBytes(transaction);
            Array.Copy(transaction, 0, request, 8, 12);

            // A timeout surfaces as a SocketException, and the method then returns null.
            udp.Client.ReceiveTimeout = STUN_TIMEOUT_MS;
            try
            {
                udp.Send(request, request.Length, parts[0], port);
                IPEndPoint from = null;
                byte[] response = udp.Receive(ref from);
                return ParseBindingResponse(response);
            }
            catch (SocketException e)
            {
                Logger.Warn("STUN request to " + stunEndpoint + " failed: " + e.Message);
                return null;
            }
            finally
            {
                // Zero restores unbounded waits, so the relay's later receives never time out.
                udp.Client.ReceiveTimeout = 0;
            }
        }

        /// <summary>
        /// Reads XOR-MAPPED-ADDRESS, or MAPPED-ADDRESS, of an IPv4 binding success response.
        /// </summary>
        private static IPEndPoint ParseBindingResponse(byte[] response)
        {
            if (response.Length < 20 || response[0] != 0x01 || response[1] != 0x01)
            {
                return null;
            }
            int offset = 20;
            while (offset + 4 <= response.Length)
            {
                // Each attribute is a type, a length and a value, and each value is padded to a
                // multiple of four bytes.
                int type = (response[offset] << 8) | response[offset + 1];
                int length = (response[offset + 2] << 8) | response[offset + 3];
                int value = offset + 4;
                if ((type == 0x0020 || type == 0x0001) && length >= 8 && response[value + 1] == 0x01)
                {
                    int port = (response[value + 2] << 8) | response[value + 3];
                    byte[] address = new byte[4];
                    Array.Copy(response, value + 4, address, 0, 4);
                    if (type == 0x0020)
                    {
                        // The port is XORed with the cookie's high 16 bits; for example, a stored
                        // 0xA1B3 ^ 0x2112 gives 0x80A1, port 32929.
                        port ^= 0x2112;
                        byte[] cookie = { 0x21, 0x12, 0xA4, 0x42 };
                        for (int i = 0; i < 4; i++) address[i] ^= cookie[i];
                    }
                    return new IPEndPoint(new IPAddress(address), port);
                }
                // This skips the padded value: a length of 5 advances 8 bytes, and so does a
                // length of 8.
                offset = value + ((length + 3) & ~3);
            }
            return null;
        }

        /// <summary>
        /// Punches through to the peer, waits for its first datagram, connects to the target and
        /// relays in both directions until either side closes or Stop is called.
        /// </summary>
        public void Start(IPEndPoint peerEndpoint, string targetHost, int targetPort)
        {
            Bind();
            peer = peerEndpoint;
            // If nothing arrives within 30 seconds, Receive throws and Start fails before it
            // connects to the target.
            udp.Client.ReceiveTimeout = PEER_WAIT_MS;
            byte[] first;
            try
            {
                // The empty datagram opens a mapping in the local NAT so that the peer's datagrams
                // can get in.
                udp.Send(new byte[0], 0, peer);
                IPEndPoint from = null;
                do
                {
                    first = udp.Receive(ref from);
                }
                while (!from.Address.Equals(peer.Address));
                peer = from;
            }
            finally
            {
                udp.Client.ReceiveTimeout = 0;
            }

            target = new TcpClient(targetHost, targetPort);
            if (first.Length > 0)
            {
                // The first datagram already carries tunnel data, so it goes to the target.
                target.GetStream().Write(first, 0, first.Length);
            }
            // Set before the threads start, because their loops exit as soon as started is false.
            started = true;
            new Thread(RelayFromPeer) { Name = "UdpTunnelFromPeer", IsBackground = true }.Start();
            new Thread(RelayToPeer) { Name = "UdpTunnelToPeer", IsBackground = true }.Start();
            Logger.Info("UDP tunnel started between " + peer + " and " + targetHost + ":" + targetPort);
        }

        public bool isStarted()
        {
            return started;
        }

        public void Stop()
        {
            // Clearing started first lets the relay threads skip logging the errors that the close
            // causes. The null checks make the second call, from the other thread, harmless.
            started = false;
            if (target != null) target.Close();
            if (udp != null) udp.Close();
            target = null;
            udp = null;
        }

        private void RelayFromPeer()
        {
            try
            {
                while (started)
                {
                    IPEndPoint from = null;
                    byte[] data = udp.Receive(ref from);
                    // Datagrams from any other endpoint are dropped, and so are empty ones.
                    if (from.Equals(peer) && data.Length > 0)
                    {
                        target.GetStream().Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception e)
            {
                if (started) Logger.Info("UDP tunnel closed from the peer side: " + e.Message);
                Stop();
            }
        }

        private void RelayToPeer()
        {
            byte[] buffer = new byte[DATAGRAM_SIZE];
            try
            {
                int read;
                // A read of zero means the target closed the connection, which ends the tunnel.
                while (started && (read = target.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    udp.Send(buffer, read, peer);
                }
            }
            catch (Exception e)
            {
                if (started) Logger.Info("UDP tunnel closed from the target side: " + e.Message);
            }
            Stop();
        }
    }
}
