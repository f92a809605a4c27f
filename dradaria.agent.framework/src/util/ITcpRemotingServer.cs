/*
 * Contract for a TCP remoting server. Callers open ports with a timeout, close them, register
 * service types under object names and query what is allowed or registered. AllowBranovikChannel
 * also hands back a sink for the port it opens.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using dradaria.agent.framework.Communication.APC;
using System.Security.AccessControl;

namespace dradaria.agent.framework.util
{
	public interface ITcpRemotingServer
	{
		/// <summary>
		/// Like AllowPort, but also returns an BranovikServerSink for the port through the out
		/// parameter.
		/// </summary>
		void AllowBranovikChannel(int port, int timeout, out BranovikServerSink sink);
		void AllowPort(int port, int timeout);
		void DisallowPort(int port);
		void Dispose();
		bool Disposed { get; }
		int[] GetAllowedPorts();
		string[] GetRegisteredObjectNames();
		Type[] GetRegisteredServiceTypes(string objectName);
		bool IsPortAllowed(int port);
		/// <summary>
		/// One object name can hold several service types, since GetRegisteredServiceTypes returns
		/// an array for each name.
		/// </summary>
		void RegisterServiceType(string objectName, Type serviceType);
		void UnregisterServiceType(string objectName, Type serviceType);
	}
}
