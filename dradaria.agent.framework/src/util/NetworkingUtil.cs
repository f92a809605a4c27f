using System;
using System.Net.Sockets;
using System.IO;

namespace dradaria.agent.framework.util
{
    public class NetworkingUtil
    {
        public const string INVALID_PORT = "Invalid port was provided for the test. Port is not in the valid range of ports. Port: ";
        public const string APPLICATION_CONNECTIVITY_ERROR = "Remote application did not respond.";
        /// <summary>
        /// Checks connectivity to a remote application at the given address and port
        /// </summary>
        /// <returns>
        /// true if succeeded.
        /// false otherwise
        /// </returns>
        public static bool checkIfApplicationIsAccesible(string ipAddress, int port, out string errorMessage)
        {
            int minPortNumber = 0;
            int maxPortNumber = 65535;
            // test if port is in valid range
            if (port < minPortNumber || port > maxPortNumber)
            {
                errorMessage = INVALID_PORT + port;
                return false;
            }
            TcpClient client = null;
            // Cleared after the range check so a successful connection reports an empty message.
            errorMessage = "";
            // test  connection
            try
            {
                // The constructor connects synchronously and throws on failure, so an unreachable
                // host lands in the catch.
                client = new System.Net.Sockets.TcpClient(ipAddress, port);
                if (client.Connected)
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                errorMessage = APPLICATION_CONNECTIVITY_ERROR;
                // do nothing, just return false
            }
            finally
            {
                // Runs on every path, including the early return true, so the socket is always
                // released after the test.
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch (IOException)
                    {
                        // do nothing
                    }
                }
            }
            // Also reached when Connected is false without an exception; errorMessage then stays
            // empty.
            return false;
        }
    }
}
