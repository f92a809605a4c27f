using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security;

using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.util;
using dradaria.agent.framework.util.AppDomainFactory;
using static dradaria.agent.framework.util.TcpRemotingHelper;

namespace dradaria.agent.framework.Communication.APC.ClientSide
{
    public class ProbeRepositoryClientCalls : MethodExecution
    {
        private BranovikClientSink sink;

        /// <summary>
        /// Opens a channel to allow communication between the the UnInstaller and APC process
        /// </summary>
        /// <param name="port">The port to open this channel on</param>
        /// <param name="timeout">Milliseconds to wait until channel gets closed</param>
        /// <param name="authenticationKey">Authentication key to authenticate the calls made over the channel to open here</param>
        public void AllowBranovikChannel(Int32 port, Int32 timeout, String authenticationKey)
        {
            // The sink is only set by this call. Calling DisallowPort first leaves it null, and
            // setting the key then throws.
            Client.AllowBranovikChannel(port, timeout, out sink);
            sink.AuthenticationKey = authenticationKey;
        }

        public void DisallowPort(Int32 port)
        {
            Client.DisallowPort(port);
            sink = null;
        }

        /// <summary>
        /// Creates a new remoting proxy on every call. Each wrapper below connects on its own and
        /// keeps no proxy between calls.
        /// </summary>
        public ServerSide.ProbeRepositoryServerCalls GetInterface(String host, Int32 port, String objectName)
        {
            return Client.CreateTcpRemotingObject<ServerSide.ProbeRepositoryServerCalls>(host, port, objectName); ;
        }

        public String GetServerMessage(String host, Int32 port, String objectName)
        {
            return GetInterface(host, port, objectName).GetServerMessage();
        }

        public void Test(String host, Int32 port, String objectName)
        {
            GetInterface(host, port, objectName).Test();
        }

        /// <summary>
        /// Delete a resource from Repository Probe's repository.
        /// </summary>
        /// <param name="host">Host AP running the Repository probe</param>
        /// <param name="port">Port AP running the Repository probe</param>
        /// <param name="objectName">Interface name of the Repository Probe</param>
        /// <param name="fileDescription">Resource to be deleted</param>
        /// <returns>true on Success, false on failure</returns>
        public Boolean DeleteRepositoryResource(String host, Int32 port, String objectName, FileDescription fileDescription)
        {
            return GetInterface(host, port, objectName).DeleteRepositoryResource(fileDescription);
        }

        /// <summary>
        /// Returns to the client a block of the file that is being downloaded and tells the server whether or not to write it to disk.
        /// </summary>
        /// <param name="host">Host AP running the Repository probe</param>
        /// <param name="port">Port AP running the Repository probe</param>
        /// <param name="objectName">Interface name of the Repository Probe</param>
        /// <param name="fileDescription">File being downloaded</param>
        /// <param name="offset">Position where to start the copy</param>
        /// <param name="size">How many bytes from the offset position to copy</param>
        public RepositoryResourceDownloadInfo GetRepositoryResourceDownloadInfo(String host, Int32 port, String objectName, FileDescription fileDescription, Int32 offset, Int32 size)
        {
            // A struct local is definitely assigned once both fields are set. Status is filled by
            // the out argument and Block by the return value, so no constructor is needed.
            RepositoryResourceDownloadInfo srvDownloadInfo;

            srvDownloadInfo.Block = GetInterface(host, port, objectName).GetRepositoryResourceDownloadInfo(fileDescription, offset, size, out srvDownloadInfo.Status);

            return srvDownloadInfo;
        }

        /// <summary>
        /// Same call as GetRepositoryResourceDownloadInfo, routed to the server's third-party
        /// variant.
        /// </summary>
        public RepositoryResourceDownloadInfo GetRepositoryResourceDownloadInfoThirdPartySIS(String host, Int32 port, String objectName, FileDescription fileDescription, Int32 offset, Int32 size)
        {
            RepositoryResourceDownloadInfo srvDownloadInfo;

            srvDownloadInfo.Block = GetInterface(host, port, objectName).GetRepositoryResourceDownloadInfoThirdPartySIS(fileDescription, offset, size, out srvDownloadInfo.Status);

            return srvDownloadInfo;
        }


        /// <summary>
        /// Same call as GetRepositoryResourceDownloadInfo, routed to the server's NAgent resource
        /// variant.
        /// </summary>
        public RepositoryResourceDownloadInfo GetNAgentResourceDownloadInfo(String host, Int32 port, String objectName, FileDescription fileDescription, Int32 offset, Int32 size)
        {
            RepositoryResourceDownloadInfo srvDownloadInfo;

            srvDownloadInfo.Block = GetInterface(host, port, objectName).GetNAgentResourceDownloadInfo(fileDescription, offset, size, out srvDownloadInfo.Status);

            return srvDownloadInfo;
        }
    }
}
