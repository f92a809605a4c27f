using System;
using dradaria.agent.framework.Communication.APC;

namespace dradaria.agent.framework.util
{
	public interface ITcpRemotingClient
	{
		/// <summary>
		/// Like AllowPort, but also returns the BranovikClientSink of the port through the out
		/// parameter, so the caller can set the key every call carries.
		/// </summary>
		void AllowBranovikChannel(int port, int timeout, out BranovikClientSink sink);
		void AllowPort(int port, int timeout);
		/// <summary>
		/// Proxy to the object published as objectName by the remoting server on host:port.
		/// </summary>
		T CreateTcpRemotingObject<T>(string host, int port, string objectName);
		void DisallowPort(int port);
		void Dispose();
		bool Disposed { get; }
		int[] GetAllowedPorts();
		bool IsPortAllowed(int port);
	}
}
