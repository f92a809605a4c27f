/*
 * Sets up .NET Remoting over TCP through two shared objects that are created on first use. The
 * server side opens listening channels and publishes service types as singletons. The client side
 * opens outgoing channels and creates proxies. Both keep their registered channels in a shared
 * base class keyed by port, so each port can be opened once and later closed singly or all
 * together on Dispose. The server also records which types it has published under each object
 * name, and removes them again by reflection on runtime-internal remoting types.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using dradaria.agent.framework.Communication.APC;
namespace dradaria.agent.framework.util {
	public class TcpRemotingHelper {
		private static TcpRemotingServer server;
		private static TcpRemotingClient client;
		/// <summary>
		/// Each instance is created on first read and reused by every later caller. Only the
		/// interface is exposed, while the concrete class stays private.
		/// </summary>
		public static ITcpRemotingServer Server {
			get {
				if (server == null) {
					server = new TcpRemotingServer();
				}
				return server;
			}
		}
		public static ITcpRemotingClient Client {
			get {
				if (client == null) {
					client = new TcpRemotingClient();
				}
				return client;
			}
		}

		/// <summary>
		/// Shared channel bookkeeping: channels maps each opened port to its registered channel. In
		/// this class, GetAllowedPorts, AllowPort and DisallowPort throw ObjectDisposedException
		/// once disposed is set.
		/// </summary>
		private class TcpRemotingBase : IDisposable {	
			protected Dictionary<int, IChannel> channels = new Dictionary<int, IChannel>();
			protected bool disposed = false;
			#region methods
			/// <summary>
			/// Returns a copy of the port keys, so callers can't change the map; the order is
			/// whatever order the dictionary enumerates.
			/// </summary>
			public virtual int[] GetAllowedPorts() {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");
				List<int> allowedPorts = new List<int>();
				foreach (int port in channels.Keys) {
					allowedPorts.Add(port);
				}
				return allowedPorts.ToArray();
			}

			public virtual bool IsPortAllowed(int port) {
				// Unlike its neighbours, this does not check disposed. Once Dispose() has cleared
				// the map, it returns false.
				return channels.ContainsKey(port);
			}
			/// <summary>
			/// Opens a two-way TcpChannel. Port 8085 with timeout 3000 gives the properties port
			/// "8085", name "TcpRemoting-8085" and timeout 3000. The channel is registered with
			/// ensureSecurity false and recorded only afterwards, so a failed registration leaves
			/// the map unchanged.
			/// </summary>
			public virtual void AllowPort(int port, int timeout) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");				
				if (port <= 0) throw new ArgumentException("Must be greater than zero", "port");
				if (channels.ContainsKey(port)) throw new ArgumentException("Port is already allowed", "port");

				IDictionary props = new Dictionary<string, object>();
				props["port"] = port.ToString();
				props["name"] = "TcpRemoting-" + port.ToString();
				props["timeout"] = timeout;

				TcpChannel channel = new TcpChannel(props, null, null);

				ChannelServices.RegisterChannel(channel, false);
				channels.Add(port, channel);
			}
			/// <summary>
			/// Unregisters and forgets the channel for the port. An unknown port is ignored, but a
			/// zero or negative port still throws.
			/// </summary>
			public virtual void DisallowPort(int port) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");				
				if (port <= 0) throw new ArgumentException("Must be greater than zero", "port");
				if (channels.ContainsKey(port)) {
					ChannelServices.UnregisterChannel(channels[port]);
					channels.Remove(port);
				}
			}

			#region IDisposable Members

			/// <summary>
			/// Runs Dispose(false), which marks the object disposed without unregistering any
			/// channels.
			/// </summary>
			~TcpRemotingBase() {
				Dispose(false);
			}

			public void Dispose() {
				Dispose(true);
			}
			/// <summary>
			/// Cleanup runs only on the first call and only from Dispose(). If CleanUp throws,
			/// disposed stays false and the finalizer is not suppressed.
			/// </summary>
			protected void Dispose(bool disposing) {
				if (!disposed) {
					if (disposing) {
						CleanUp();
						GC.SuppressFinalize(this);
					}
					disposed = true;
				}
			}
			/// <summary>
			/// The server overrides this to unpublish its service types before these channels are
			/// removed.
			/// </summary>
			protected virtual void CleanUp() {
				#region unregister all channels
				foreach (KeyValuePair<int, IChannel> kvp in channels) {
					ChannelServices.UnregisterChannel(kvp.Value);
				}
				channels.Clear();
				#endregion
			}
			public bool Disposed {
				get { return disposed; }
			}

			#endregion
			#endregion
		}
		private class TcpRemotingServer : TcpRemotingBase, ITcpRemotingServer {
			#region methods
			/// <summary>
			/// Same checks and properties as the base version, but this registers a listen-only
			/// TcpServerChannel.
			/// </summary>
			public override void AllowPort(int port, int timeout) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");				
				if (port <= 0) throw new ArgumentException("Must be greater than zero", "port");
				if (channels.ContainsKey(port)) throw new ArgumentException("Port is already allowed", "port");

				IDictionary props = new Dictionary<string, object>();
				props["port"] = port.ToString();
				props["name"] = "TcpRemoting-" + port.ToString();
				props["timeout"] = timeout;

				IChannel channel = new TcpServerChannel(props, null, null);

				ChannelServices.RegisterChannel(channel, false);
				channels.Add(port, channel);
			}

			/// <summary>
			/// Builds a listening channel whose sink chain comes from SinkHelper.SetupServerSink,
			/// and returns the new BranovikServerSink through sink. It uses the same port, name and
			/// timeout values as AllowPort and records the channel under its port, so DisallowPort
			/// and CleanUp handle it like any other channel.
			/// </summary>
			public void AllowBranovikChannel(int port, int timeout, out BranovikServerSink sink) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");
				if (port <= 0) throw new ArgumentException("Must be greater than zero", "port");
				if (channels.ContainsKey(port)) throw new ArgumentException("Port is already allowed", "port");

				sink = new BranovikServerSink();
				BinaryServerFormatterSinkProvider serverSink = SinkHelper.SetupServerSink(sink);
				Hashtable properties = new Hashtable();
				properties.Add("port", port.ToString());
				properties.Add("name", "TcpRemoting-" + port.ToString());
				properties.Add("timeout", timeout);

				TcpServerChannel clientSink = new TcpServerChannel(properties, serverSink);
				ChannelServices.RegisterChannel(clientSink, false);
				channels.Add(port, clientSink);
			}

			/// <summary>
			/// Maps each object name to the types published under it. A name stays present only
			/// while its list is non-empty, because UnregisterServiceType removes emptied entries.
			/// </summary>
			private Dictionary<string, List<Type>> registeredServiceTypes = new Dictionary<string, List<Type>>();

			/// <summary>
			/// Returns a copy of the name's types, or null rather than an empty array when the name
			/// is unknown. A null objectName throws from ContainsKey.
			/// </summary>
			public Type[] GetRegisteredServiceTypes(string objectName) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");


				if (registeredServiceTypes.ContainsKey(objectName)) 
					return registeredServiceTypes[objectName].ToArray();
				return null;
			}
			public string[] GetRegisteredObjectNames() {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");


				List<string> objectNames = new List<string>();
				foreach (string name in registeredServiceTypes.Keys) {
					objectNames.Add(name);
				}
				return objectNames.ToArray();
			}

			/// <summary>
			/// Publishes the type as a singleton well-known service under objectName, but only when
			/// this name and type pair is new. Registering ("Agent", A) twice publishes once.
			/// Adding ("Agent", B) afterwards appends B and publishes again under the same name.
			/// </summary>
			public void RegisterServiceType(string objectName, Type serviceType) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");
				bool newRegister = false;
				if (registeredServiceTypes.ContainsKey(objectName)) {
					if (!registeredServiceTypes[objectName].Contains(serviceType)) {
						registeredServiceTypes[objectName].Add(serviceType);
						newRegister = true;
					}
				} else {
					registeredServiceTypes.Add(objectName, new List<Type>(new Type[]{serviceType}));
					newRegister = true;
				}
				if (newRegister)
					RemotingConfiguration.RegisterWellKnownServiceType(serviceType, objectName, WellKnownObjectMode.Singleton);
			}
			/// <summary>
			/// Does nothing unless this pair was registered here. Otherwise it unpublishes through
			/// the reflection helper, then drops the type and, if that was the last type, the name
			/// itself.
			/// </summary>
			public void UnregisterServiceType(string objectName, Type serviceType) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");
				if (registeredServiceTypes.ContainsKey(objectName) && registeredServiceTypes[objectName].Contains(serviceType)) {
					RemotingConfigurationHelper.UnregisterWellKnownServiceType(serviceType, objectName);
					registeredServiceTypes[objectName].Remove(serviceType);
					if (registeredServiceTypes[objectName].Count == 0) {
						registeredServiceTypes.Remove(objectName);
					}
				}
			}
			#region destructors
			#region IDisposable Members
			/// <summary>
			/// Like the base finalizer, this only marks the object disposed.
			/// </summary>
			~TcpRemotingServer() {
				Dispose(false);
			}

			/// <summary>
			/// Unpublishes every recorded name and type pair and clears the map, then lets the base
			/// unregister and clear the channels.
			/// </summary>
			protected override void CleanUp() {
				#region unregister all objects
				foreach (KeyValuePair<string, List<Type>> kvp in registeredServiceTypes) {
					foreach (var type in kvp.Value) {
						RemotingConfigurationHelper.UnregisterWellKnownServiceType(type, kvp.Key);
					}
				}
				registeredServiceTypes.Clear();
				#endregion
				base.CleanUp();
			}
			#endregion
			#endregion
			#endregion
			/// <summary>
			/// Provides program access to the private static
			/// configuration handler classes in the `System.Runtime.Remoting`
			/// namespace.
			/// <para>Used in conjunction with
			/// `RemotingConfiguration.RegisterWellKnownServiceType()`,
			/// unregistered Type objects are prevented from being published in
			/// the remoting service. Hence, not exposed.</para>
			/// </summary>
			static class RemotingConfigurationHelper
			{
				/// <summary>
				/// Combined with BindingFlags.Static below, so static lookups find both public and
				/// non-public members.
				/// </summary>
				const BindingFlags BINDING_FLAGS = BindingFlags.Public
					| BindingFlags.NonPublic;

				/// <summary>
				/// Reflection handles filled by LookupTypeInfo and kept in static fields. Each is
				/// looked up only while it is still null.
				/// </summary>
				static Type s_RemotingConfigHandlerType;
				static FieldInfo s_RemotingConfigHandler_Info;
				static Type s_IdentityHolderType;
				static MethodInfo s_IdentityHolder_RemoveIdentity;

				/// <summary>
				/// Unregisters the Type that provides services.
				/// </summary>
				/// <param name="objectType">The Type that implements the
				/// remoting service.</param>
				/// <param name="objectUri">The URI location for clients to
				/// connect to the service.</param>
				/// <exception cref="System.ApplicationException">
				/// No information about
				/// `System.Runtime.Remoting.RemotingConfigHandler` was
				/// found.</exception>
				public static void UnregisterWellKnownServiceType(Type objectType, string objectUri) {
					// Lookup failures surface as ApplicationException because this call sits
					// outside the try.
					LookupTypeInfo();

					// Any exception inside this block, such as a missing field or a failed cast,
					// is discarded, so the call returns silently.
					try {
						// Reads the static Info instance with a null target. The same object also
						// serves as the lock for the edits below.
						object rch = s_RemotingConfigHandler_Info.GetValue(null);
						object syncRoot = rch;
						FieldInfo wellKnownExportInfo_Info = rch.GetType().GetField(
							"_wellKnownExportInfo",
							BindingFlags.NonPublic |
							BindingFlags.Public |
							BindingFlags.Instance);

						rch = wellKnownExportInfo_Info.GetValue(rch);

						Hashtable wellKnownExportInfo = (Hashtable)rch;
						#region remoting service registration
						// Under that lock, the identity bound to the URI is removed through
						// IdentityHolder.RemoveIdentity. The export entry is then removed by the
						// lower-cased URI, so "Agent" removes the key "agent".
						lock (syncRoot)
						{
							s_IdentityHolder_RemoveIdentity.Invoke(null, new object[] { objectUri });

							wellKnownExportInfo.Remove(objectUri.ToLower());
						}
						#endregion
					}
					catch { }
				}

				/// <summary>
				/// Unregisters the Type that provides activation services.
				/// </summary>
				/// <param name="objectType">The Type that implements the
				/// remoting activation services.</param>
				/// <exception cref="System.ApplicationException">
				/// No information about
				/// `System.Runtime.Remoting.RemotingConfigHandler` was
				/// found.</exception>
				public static void UnregisterActivatedServiceType(Type objectType) {
					// As above, lookup failures throw, while anything that fails inside the try is
					// ignored.
					LookupTypeInfo();

					try {
						object rch = s_RemotingConfigHandler_Info.GetValue(null);
						FieldInfo activatedExportInfo_Info = rch.GetType().GetField(
							"_exportableClasses",
							BindingFlags.NonPublic |
							BindingFlags.Public |
							BindingFlags.Instance);
						rch = activatedExportInfo_Info.GetValue(rch);

						Hashtable exportableClasses = (Hashtable)rch;

						#region remoting activation registration
						// The key has the form "FullName, AssemblyName": type MyApp.Agent in
						// assembly MyApp gives "MyApp.Agent, MyApp".
						string classKey = string.Format("{0}, {1}",
							objectType.FullName, objectType.Assembly.GetName().Name);

						exportableClasses.Remove(classKey);
						#endregion
					}
					catch { }
				}


				/// <summary>
				/// Cache the CLR reflection info about required static fields and
				/// methods.
				/// </summary>
				/// <exception cref="System.ApplicationException">
				/// No information about
				/// `System.Runtime.Remoting.RemotingConfigHandler` could
				/// be obtained using reflection.</exception>
				static void LookupTypeInfo() {
					// Both types are resolved by assembly-qualified name in mscorlib. The first
					// handle that can't be found throws ApplicationException, and any handles
					// after it stay unresolved until the next call.
					if (s_RemotingConfigHandlerType == null) {
						s_RemotingConfigHandlerType =
							Type.GetType("System.Runtime.Remoting.RemotingConfigHandler, mscorlib");
						if (s_RemotingConfigHandlerType == null)
							throw new ApplicationException(
								"Failed to lookup System.Runtime.Remoting.RemotingConfigHandler type information");
					}

					// Info is a static field; the unregister methods read it with a null target.
					if (s_RemotingConfigHandler_Info == null) {
						s_RemotingConfigHandler_Info = s_RemotingConfigHandlerType.GetField(
							"Info",
							BINDING_FLAGS |
							BindingFlags.Static);
						if (s_RemotingConfigHandler_Info == null)
							throw new ApplicationException(
								"Failed to lookup RemotingConfigHandler.Info field information");
					}


					if (s_IdentityHolderType == null) {
						s_IdentityHolderType = Type.GetType("System.Runtime.Remoting.IdentityHolder, mscorlib");
						if (s_IdentityHolderType == null)
							throw new ApplicationException(
								"Failed to lookup System.Runtime.Remoting.IdentityHolder type information");
					}
					// Selects the static RemoveIdentity overload that takes a single string.
					// UnregisterWellKnownServiceType invokes it with the object URI.
					if (s_IdentityHolder_RemoveIdentity == null) {
						var types = new Type[1] {
							typeof(string)
						};
						s_IdentityHolder_RemoveIdentity = s_IdentityHolderType.GetMethod(
							"RemoveIdentity",
							BINDING_FLAGS |
							BindingFlags.Static,
							null,
							types,
							null);
						if (s_IdentityHolder_RemoveIdentity == null)
							throw new ApplicationException(
								"Failed to lookup RemotingConfigHandler.Info field information");
					}
				}

			}
		}
		/// <summary>
		/// Client side: its channels only send, and it creates proxies by URL.
		/// </summary>
		private class TcpRemotingClient : TcpRemotingBase, ITcpRemotingClient {
			#region methods
			/// <summary>
			/// Opens an outgoing TcpClientChannel with the same port, name and timeout properties
			/// as the other AllowPort versions, and keys it by that port.
			/// </summary>
			public override void AllowPort(int port, int timeout) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");				
				if (port <= 0) throw new ArgumentException("Must be greater than zero", "port");
				if (channels.ContainsKey(port)) throw new ArgumentException("Port is already allowed", "port");

				IDictionary props = new Dictionary<string, object>();
				props["port"] = port.ToString();
				props["name"] = "TcpRemoting-" + port.ToString();
				props["timeout"] = timeout;

				IChannel channel = new TcpClientChannel(props, null);

				ChannelServices.RegisterChannel(channel, false);
				channels.Add(port, channel);
			}
			/// <summary>
			/// Client counterpart of the server's AllowBranovikChannel. The BranovikClientSink is
			/// wrapped by SinkHelper.SetupClientSink and returned through sink, and the channel is
			/// keyed by port like the others.
			/// </summary>
			public void AllowBranovikChannel(int port, int timeout, out BranovikClientSink sink) {
				if (disposed) throw new ObjectDisposedException("TcpRemoting");
				if (port <= 0) throw new ArgumentException("Must be greater than zero", "port");
				if (channels.ContainsKey(port)) throw new ArgumentException("Port is already allowed", "port");

				sink = new BranovikClientSink();
				BinaryClientFormatterSinkProvider clientSink = SinkHelper.SetupClientSink(sink);
				Hashtable properties = new Hashtable();
				properties.Add("port", port.ToString());
				properties.Add("name", "TcpRemoting-" + port.ToString());
				properties.Add("timeout", timeout);

				TcpClientChannel channel = new TcpClientChannel(properties, clientSink);
				ChannelServices.RegisterChannel(channel, false);
				channels.Add(port, channel);
			}

			public T CreateTcpRemotingObject<T>(string host, int port, string objectName) {
				if (string.IsNullOrEmpty(objectName)) throw new ArgumentException("Cannot be null or empty", "host");
				if (port < 0) throw new ArgumentException("Must be greater than zero", "port");
				if (string.IsNullOrEmpty(objectName)) throw new ArgumentException("Cannot be null or empty", "objectName");

				string url = string.Format(@"tcp://{0}:{1}/{2}", 
						host,port.ToString(),objectName);
			
				return (T)RemotingServices.Connect(typeof(T),
				url);
			}
			#region destructors
			#region IDisposable Members
			/// <summary>
			/// Like the base finalizer, this only marks the object disposed.
			/// </summary>
			~TcpRemotingClient() {
				Dispose(false);
			}
			#endregion
			#endregion
			#endregion
		}
	}
}
