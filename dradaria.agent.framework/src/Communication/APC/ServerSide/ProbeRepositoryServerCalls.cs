/*
 * Exposes probe repository operations to remote callers over a TCP remoting channel by forwarding
 * each call to an object created inside a separate AppDomain. The AppDomain is held in a static
 * field, so all instances share it, and SetProbeAppDomain must run before any forwarding method.
 * AllowBranovikChannel opens the channel, configures its sink and registers the service type, and
 * DisallowPort undoes these steps.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;

using dradaria.agent.framework.util;
using dradaria.agent.framework.util.AppDomainFactory;
using dradaria.agent.framework.Communication.DataStructures;



namespace dradaria.agent.framework.Communication.APC.ServerSide
{
    public class ProbeRepositoryServerCalls : MethodExecution
    {
        public static AppDomain ProbeAppDomain
        {
            get { return probeAppDomain; }
        }

        public void SetProbeAppDomain(AppDomain appDomain)
        {
            probeAppDomain = appDomain;
        }

        /// <summary>
        /// The sink only exists once the helper has opened the channel, so its connection limit,
        /// key and anonymous flag are set afterwards. The service type is registered last.
        /// </summary>
        public void AllowBranovikChannel(int port, int timeout, int maxConnections, string authenticationKey, bool anonymous, string objectName, Type type)
        {
            try
            {
                // Turning custom errors off sends full exception details to remote callers. Any
                // exception from this setting is swallowed so that channel setup still proceeds.
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            }
            catch{ }
            TcpRemotingHelper.Server.AllowBranovikChannel(port, timeout, out sink);
            sink.MaxConnections = maxConnections;
            sink.AuthenticationKey = authenticationKey;
            sink.Anonymous = anonymous;

            TcpRemotingHelper.Server.RegisterServiceType(objectName, type);
        }

        public void DisallowPort(int port, string objectName, Type type)
        {
            TcpRemotingHelper.Server.DisallowPort(port);
            TcpRemotingHelper.Server.UnregisterServiceType(objectName, type);
            // Clears the sink so that a later AllowBranovikChannel call starts from a fresh one.
            sink = null;
        }

        /// <summary>
        /// Creates the forwarded object lazily, at most once per instance, inside ProbeAppDomain.
        /// It loads the type from the assembly file that Utility.GetDllPath returns.
        /// </summary>
        void InitProbeObject()
        {
            if (probeObject == null)
            {
                Type probeObjectType = typeof(ProbeRepositoryCrossAppDomainCalls);
                probeObject = (ProbeRepositoryCrossAppDomainCalls)ProbeAppDomain.CreateInstanceFromAndUnwrap(Utility.GetDllPath(probeObjectType), probeObjectType.FullName);
            }
        }

        

        public string GetServerMessage()
        {
            InitProbeObject();
            return probeObject.GetServerMessage();
        }

        public void Test()
        {
            InitProbeObject();
            probeObject.Test();
        }

        public bool DeleteRepositoryResource(FileDescription fileDescription)
        {
            InitProbeObject();
            return probeObject.DeleteRepositoryResource(fileDescription);
        }

        /// <summary>
        /// The offset, size and out download status pass straight through, so chunking rules belong
        /// to the object in the probe domain.
        /// </summary>
        public byte[] GetRepositoryResourceDownloadInfo(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            InitProbeObject();
            return probeObject.GetRepositoryResourceDownloadInfo(fileDescription, offset, size, out probeDownloadStatus);
        }

        public byte[] GetRepositoryResourceDownloadInfoThirdPartySIS(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            InitProbeObject();
            return probeObject.GetRepositoryResourceDownloadInfoThirdPartySIS(fileDescription, offset, size, out probeDownloadStatus);
        }

        public byte[] GetNAgentResourceDownloadInfo(FileDescription fileDescription, int offset, int size, out DownloadStatus probeDownloadStatus)
        {
            InitProbeObject();
            return probeObject.GetNAgentResourceDownloadInfo(fileDescription, offset, size, out probeDownloadStatus);
        }

        private static AppDomain probeAppDomain;
        private BranovikServerSink sink;
        /// <summary>
        /// Holds the cross-domain instance after the first forwarded call.
        /// </summary>
        private ProbeRepositoryCrossAppDomainCalls probeObject;
    }
}
