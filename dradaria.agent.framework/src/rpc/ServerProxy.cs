/*
 * Wraps each call the agent makes to the central server's web service in session locking, status
 * bookkeeping and retries, and trims asset discovery uploads so unchanged tables are not sent
 * again. Every public method fetches the shared client through getServerMMS, which rebuilds it
 * when the configured server URI or compression setting changes. It then takes the StatusMachine
 * lock for its session kind, calls one service method with the current session ID, and marks the
 * agent status Normal on success. On failure it asks StatusMachine.ProcessError to classify the
 * exception, and a Normal2 result earns another of up to MAX_RETRIES attempts. Proxy mode is
 * static state that Ping and self-registration rotate through AgentConfig, System and Bypass on
 * network errors. The nested DataDeltaFilter keeps the last sent content hash per IP and table
 * plus the server's resend list, and submitAssetDiscoTask feeds it before and after each scheduled
 * upload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using System.Collections.Specialized;
using System.Web.Services.Protocols;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.framework.rpc
{
	/// <summary>
	/// The client, proxy mode, certificate callback and delta filter are static, so they are shared
	/// across the process. Per-instance state is only the last seen server URI and the retry count,
	/// and callers reach the single object through Instance.
	/// </summary>
	public class ServerProxy
	{
		#region ** Member
		/// <summary>
		/// One logger shared by every method of the class, including the static constructor's
		/// certificate callback.
		/// </summary>
		private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServerProxy)));
		/// <summary>
		/// The server URI for which getServerMMS last built a client. It starts null, so the first
		/// call that sees a configured URI always builds a fresh client.
		/// </summary>
		private string serverUri = null;
        /// <summary>
        /// The shared web service client. It starts as a compressed-type client with compression
        /// off and no Url set. getServerMMS replaces it when the URI or compression choice changes,
        /// so each call site fetches it again rather than holding an old reference across calls.
        /// </summary>
        private static ServerMMSExtended serverMMS = new ServerMMSServiceCompressed(false);
		#endregion

		#region ** Properties / Instance **
			/// <summary>
			/// Created eagerly by the static initializer, so Instance never returns null and needs
			/// no lock.
			/// </summary>
			private static ServerProxy instance = new ServerProxy();
			public static ServerProxy Instance 
			{ 
				get { return ServerProxy.instance;}
			}
		#endregion

        /// <summary>
        /// Static field initializers, including securityPolicyExists = false further down, run
        /// before this body. The guard therefore sees false on first type use, and the callback is
        /// installed only once.
        /// </summary>
        static ServerProxy()
        {
            if (!ServerProxy.securityPolicyExists)
            {
                // ServicePointManager is process-wide, so this callback governs every HTTPS
                // connection in the process, not only calls to the central server. It accepts a
                // certificate only when SslPolicyErrors is None. A name mismatch, an untrusted
                // chain or a missing certificate makes the TLS handshake fail, and the offending
                // flags are logged.
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        bool valid = sslPolicyErrors == SslPolicyErrors.None;
                        if (!valid && Logger.IsWarnEnabled)
                        {
                            Logger.Warn("In ServerCertificateValidationCallback, validate=false: " + sslPolicyErrors);
                        }
                        return valid;
                    });

                // Setting the flag after installing the callback keeps a second pass from
                // replacing it.
                ServerProxy.securityPolicyExists = true;
            }
        }

		#region ** Get/Set Proxy **
		/// <summary>
		/// Set once the certificate callback has been installed.
		/// </summary>
		private static bool securityPolicyExists = false;
		/// <summary>
		/// The proxy mode used when the next proxy is built. It starts at AgentConfig, drops to
		/// System when no usable agent proxy is configured, and is rotated by GetNextProxy after
		/// network errors.
		/// </summary>
		private static ProxyConfig currentProxyConfig = ProxyConfig.AgentConfig;
		/// <summary>
		/// Serializes GetWebProxy, which both reads and changes currentProxyConfig.
		/// </summary>
		private static Object lockProxyObject = new Object();

		/// <summary>
		/// The three proxy modes in rotation order: the proxy from agent configuration, the system
		/// default, and direct connection.
		/// </summary>
		private enum ProxyConfig
		{
			AgentConfig, System, Bypass
		}

		/// <summary>
		/// Public entry point that builds the proxy for the current mode and may downgrade the mode
		/// to System as a side effect.
		/// </summary>
		public static IWebProxy GetWebProxy()
		{
			return GetWebProxy(false);
		}

		/// <summary>
		/// True when the server has put this table on the resend list for this IP, so the next
		/// upload must carry it in full. The table name is matched case-insensitively.
		/// </summary>
		public bool IsFullAssetDiscoRequired(string ip, string cimTableName)
		{
			return DataDeltaFilter.Instance.IsTableOnResendList(ip, cimTableName);
		}

		/// <summary>
		/// Builds the IWebProxy for currentProxyConfig under lockProxyObject. AgentConfig yields a
		/// WebProxy for the configured address with optional credentials, System yields null, and
		/// Bypass yields an empty WebProxy. If AgentConfig cannot produce a proxy, the mode is
		/// switched to System for this and later calls before the result is chosen.
		/// </summary>
		private static IWebProxy GetWebProxy(bool skipblock)
		{
			lock (lockProxyObject) {
				IWebProxy proxy = null;

				String proxyServer = "";
				// The other two modes skip straight to the selection below, so only AgentConfig
				// reads ServerConfig and CredentialsConfig.
				if (currentProxyConfig == ProxyConfig.AgentConfig) {
					proxyServer = ServerConfig.Instance.Proxy;

					if (!String.IsNullOrEmpty (proxyServer)) {
						proxyServer = proxyServer.Trim ();
						if (proxyServer.Length > 0) {
							if (!proxyServer.StartsWith ("http://", true, null)) {
								proxyServer = "http://" + proxyServer;
							}

							try {
								Uri uri = new Uri (proxyServer);
								proxy = new WebProxy (uri, false);

								String userName = CredentialsConfig.Instance.ProxyUserName;
								String password = CredentialsConfig.Instance.ProxyPassword;
								if (!string.IsNullOrEmpty (userName)) {
									String[] splits = userName.Split (new char[]{ '\\' });
									if (splits.Length > 0) {
										NetworkCredential creds;
										if (splits.Length == 2) {
											creds = new NetworkCredential (splits [1], password, splits [0]);
										} else {
											creds = new NetworkCredential (splits [0], password, "");
										}
										proxy.Credentials = creds;
									}
								}
							} catch (Exception e) {
								if (Logger.IsErrorEnabled) {
									Logger.Error ("Failed to set agent config web proxy server, switching to system proxy. ", e);
								}

								// The Uri or WebProxy constructor failed. Switching the stored
								// mode means later calls stop retrying this address until
								// GetNextProxy rotates back to AgentConfig.
								currentProxyConfig = ProxyConfig.System;
							}
						} else {
							if (Logger.IsInfoEnabled) {
								Logger.Info ("No proxy set in agent config, switching to system proxy.");
							}

							currentProxyConfig = ProxyConfig.System;
						}
					} else {
						if (Logger.IsInfoEnabled) {
							Logger.Info ("No proxy set in agent config, switching to system proxy.");
						}

						currentProxyConfig = ProxyConfig.System;
					}
				}

				// The mode is read again here because the branch above may have just switched it,
				// in which case the partly built agent proxy is dropped in favour of null.
				if (currentProxyConfig == ProxyConfig.System) {
					proxy = null;

					if (Logger.IsDebugEnabled) {
						Logger.Debug ("Using system proxy");
					}
				} else if (currentProxyConfig == ProxyConfig.Bypass) {
					// A WebProxy with no address sends requests directly and ignores any system
					// proxy.
					proxy = new WebProxy ();
					if (Logger.IsDebugEnabled) {
						Logger.Debug ("Bypassing system proxy");
					}
				} else {
					if (Logger.IsDebugEnabled) {
						Logger.Debug ("Using agent configuration proxy: " + proxyServer);
					}
				}

				return proxy;
			}
		}

		/// <summary>
		/// Advances the mode AgentConfig, then System, then Bypass, then back to AgentConfig, and
		/// builds the proxy for the new mode. Returning to AgentConfig with no proxy configured
		/// falls straight to System inside GetWebProxy. From System the sequence is therefore
		/// Bypass, then System again.
		/// </summary>
		private static IWebProxy GetNextProxy()
		{
			switch (currentProxyConfig) {
			case ProxyConfig.AgentConfig:
				currentProxyConfig = ProxyConfig.System;
				break;
			case ProxyConfig.System:
				currentProxyConfig = ProxyConfig.Bypass;
				break;
			case ProxyConfig.Bypass:
				currentProxyConfig = ProxyConfig.AgentConfig;
				break;
			}

			return GetWebProxy (true);
		}
					
		#endregion

		/// <summary>
		/// Default used by nearly every caller; asks for a compressed client when a rebuild is
		/// needed.
		/// </summary>
		private ServerMMSExtended getServerMMS()
		{
            return getServerMMS(true);
        }

		/// <summary>
		/// Returns the shared client, first bringing it in line with ServerConfig. A changed,
		/// non-null URI rebuilds the client as the compressed or plain type per the argument, with
		/// Url, user agent, timeout and the current proxy set. A null URI keeps the existing client
		/// unchanged.
		/// </summary>
		private ServerMMSExtended getServerMMS(bool compressed)
		{
			string serverUri = ServerConfig.Instance.GetServerUri();
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("GetServerMMS call: compressed={0}", (object)compressed);
            }
			// The URI is stored in the instance field, but the client it describes is static.
			if (serverUri != null && !serverUri.Equals(this.serverUri))
			{
				Logger.InfoFormat("GetServerMMS call: OldServerUri={0}, NewServerUri={1}", (object)this.serverUri, (object)serverUri);
				this.serverUri = serverUri;
                if (compressed)
                {
                    serverMMS = new ServerMMSServiceCompressed(ServerConfig.Instance.Compress);
                    Logger.Info("GetServerMMS call:Created ServerMMSServiceCompressed Object.");
                }
                else
                {
                    serverMMS = new ServerMMSExtended();
                }
				// The client's Proxy comes from the mode at build time. Later mode changes reach
				// it only through a rebuild or an explicit Proxy assignment, as Ping and
				// registration do.
				serverMMS.Url = ServerConfig.Instance.GetServerUri();
		        serverMMS.UserAgent = "Agent-Probe";
				serverMMS.Timeout = ServerConfig.Instance.Timeout;
				serverMMS.Proxy = GetWebProxy();
			}
            // Compression is synchronised on every call. A compressed-type client just has its
            // Compress flag updated from config.
            ServerMMSServiceCompressed compressedServerMMS = serverMMS as ServerMMSServiceCompressed;
            if (compressedServerMMS!=null)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("GetServerMMS call:serverMMSComp != null case.");
                }
                if (compressedServerMMS.Compress != ServerConfig.Instance.Compress)
                {
                    compressedServerMMS.Compress = ServerConfig.Instance.Compress;
                }
            }
            else
            {
                Logger.Info("GetServerMMS call:serverMMSComp == null case.");
                // A plain client is swapped for a compressed one as soon as config turns
                // compression on. So a plain client built with compressed=false survives only
                // while ServerConfig.Compress stays false.
                if (ServerConfig.Instance.Compress)
                {                                       
                    serverMMS = new ServerMMSServiceCompressed(ServerConfig.Instance.Compress);
                    serverMMS.Url = ServerConfig.Instance.GetServerUri();
                    serverMMS.UserAgent = "Agent-Probe";
                    serverMMS.Timeout = ServerConfig.Instance.Timeout;
                    serverMMS.Proxy = GetWebProxy();
                }
            }
            return serverMMS;
		}

		/// <summary>
		/// Asks the server which kinds of configuration the agent must reload, filling the ten
		/// flags. Returns true only when the call succeeded. On exhausted retries or a
		/// non-retryable error it returns false without throwing.
		/// </summary>
		public bool isConfigRequired(ref bool appliance, ref bool scanmodule, ref bool scantask, ref bool reload, ref bool job, ref bool actionmodule, ref bool actiontask, ref bool discoverymodule, ref bool discoveryjob, ref bool remoteexecutiontask)
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug(".isConfigRequired(...) begin");
			}

			bool returnValue = false;
			// Shared retry shape: success or a non-retryable error reaches the trailing break, and
			// only a Normal2 classification continues. With MAX_RETRIES at 3 that allows at most
			// three server calls.
			for (int i = 0; i <MAX_RETRIES; i++)
			{
				try
				{
					// Reset on each attempt so that only the attempt that completed the call can
					// leave true behind.
					returnValue = false; 
					ServerMMSExtended server = getServerMMS();
					// The session ID is read and used under the same lock, so another thread
					// cannot renew or clear the scan task session between the two steps.
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						server.SystemIsConfigRequired(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), out appliance, out scanmodule, out scantask, out reload, out job, out actionmodule, out actiontask, out discoverymodule, out discoveryjob, out remoteexecutiontask);
						StatusMachine.Instance.Status = AgentStatus.Normal;

						returnValue = true;
					}
				}
				catch (Exception e)
				{
					// ProcessError is called for every failure, so each error updates agent status
					// even when no retry follows.
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.SystemIsConfigRequired().", e);
						}
						continue;
					}
				}
				// Reached after success and after a non-retryable failure alike.
				break;
			}

			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat(".isConfigRequired(...) end (returning {0})", returnValue);
			}

			return returnValue;
		}	
		 
		/// <summary>
		/// Fetches the appliance record and its configuration values into the ref arguments. Unlike
		/// isConfigRequired, a failure on the last attempt or any non-retryable failure is rethrown
		/// to the caller.
		/// </summary>
		public void getApplianceConfig(ref T_Appliance appliance, ref T_ConfigValue[] cfgValue)
		{
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						server.ApplianceConfig(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), out appliance, out cfgValue);
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
				}
				catch (Exception e)
				{
					// The attempt index is part of the retry condition, so the third Normal2
					// failure falls through to the rethrow instead of ending silently.
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.ApplianceConfig()...", e);
						continue;
					}
					throw e;
				}
				break;
			}
		}

		/// <summary>
		/// Downloads all scan task configurations, or only changed ones, in pages of 500 and
		/// returns them as one array. Errors that are not retried are rethrown.
		/// </summary>
		public T_TaskConfig2[] getTaskList(bool ChangedOnly)
		{
			System.Collections.ArrayList AggregateList = new System.Collections.ArrayList();
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				// Cleared at the start of each attempt, so pages gathered before a failed attempt
				// are not returned twice.
				AggregateList.Clear();
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						int TotalCount;
						// TaskCount gives the total that drives the paging loop. A total of zero
						// skips the loop and returns an empty array.
						server.TaskCount(session, ChangedOnly, out TotalCount);
						int candCopied = 0, count = 0;
						while (count < TotalCount)
						{
							T_TaskConfig2[] jobArray = null;
							// The page starting at offset count, at most 500 entries, filtered the
							// same way as the count.
							server.TaskListWithThreshold(session, count, 500, ChangedOnly, out candCopied, out jobArray);
							if (jobArray == null)
							{
								if (Logger.IsErrorEnabled)
									Logger.Error("getTaskList the jobArray is NULL");
								break;
							}
							// The offset advances by the fixed page size, not by the number the
							// server copied. A total of 1200 requests offsets 0, 500 and 1000.
							count = count + 500;
							AggregateList.AddRange(jobArray);
						}
					}
					if (Logger.IsDebugEnabled)
						Logger.DebugFormat("Retrieved {0} scan tasks from central server.", AggregateList.Count);

					StatusMachine.Instance.Status = AgentStatus.Normal;
					// Success exits the retry loop from inside the try, so only the catch decides
					// whether to try again.
					break;
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.TaskList()...", e);

						continue;
					}
					// Non-retryable errors and the final Normal2 failure both reach here.
					throw e;
				}


			}
			return (T_TaskConfig2[])AggregateList.ToArray(typeof(T_TaskConfig2));
		}

		/// <summary>
		/// Downloads discovery job configurations in pages of 500, advancing by the number the
		/// server reports it returned. Errors that are not retried are rethrown.
		/// </summary>
		public T_DiscoveryJobConfig[] getVeritasDiscoJobTaskList(bool changedOnly)
		{
			System.Collections.ArrayList AggregateList = new System.Collections.ArrayList();
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				AggregateList.Clear();
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						// The count call, the page calls and the session ID all use one session
						// under the lock.
						int count = server.DiscoveryJobCount(session, changedOnly), counter = 0, num = 0;
						while (counter < count)
						{
							T_DiscoveryJobConfig[] jobArray = null;
							server.DiscoveryJobList(session, counter, 500, out jobArray, out num);
							// Advancing by the server's own count handles short pages. Stopping
							// when it is below 1 or the page is null keeps an empty page from
							// looping forever.
							counter += num;
							if (num < 1 || jobArray == null)
							{
								if (Logger.IsErrorEnabled)
									Logger.Error("getVeritasDiscoJobTaskList the jobArray is NULL");
								break;
							}
							AggregateList.AddRange(jobArray);
						}
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					break;
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.DiscoveryJobList()...", e);
						continue;
					}
					throw e;
				}

			}
			return (T_DiscoveryJobConfig[])AggregateList.ToArray(typeof(T_DiscoveryJobConfig));
		}

		/// <summary>
		/// Downloads asset discovery jobs for an appliance in pages of 500. Besides Normal2, an
		/// invalid asset session also earns a retry, after a ten second pause. Errors that are not
		/// retried are rethrown.
		/// </summary>
		public T_MMS_AssetJobTask[] getAssetDiscoJobTaskList(bool changedOnly, int applianceID)
		{
			if (Logger.IsInfoEnabled)
				Logger.InfoFormat("getAssetDiscoJobTaskList({0}, {1})", changedOnly, applianceID);

			System.Collections.ArrayList AggregateList = new System.Collections.ArrayList();
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				AggregateList.Clear();
				try
				{
					int session = 0;
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.AssetDiscoverySessionIDLock)
					{
						// An applianceID of 0 selects the session-based call, taking the asset
						// discovery session ID. Any other ID is sent with session 0.
						if (applianceID == 0)    //old API
							session = StatusMachine.Instance.GetSessionId(ServerProxyType.AssestDisco);

						if (Logger.IsInfoEnabled)
							Logger.InfoFormat("About to call ServerProxy.AssetDiscoJobCount({0}, {1}, {2})", session, applianceID, changedOnly);

						int count = server.AssetDiscoJobCount(session, applianceID, changedOnly), counter = 0, curCount = 0;
						while (counter < count)
						{
							T_MMS_AssetJobTask[] jobArray = null;
							jobArray = server.AssetDiscoJobListNew(session, applianceID, changedOnly, counter, 500, out curCount);
							counter += curCount;
							if (curCount < 1 || jobArray == null)
							{
								if (Logger.IsErrorEnabled)
									Logger.Error("getAssetDiscoJobTaskList the jobArray is NULL");
								break;
							}
							AggregateList.AddRange(jobArray);
						}
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					break;
				}
				catch (Exception e)
				{
					// The invalid-session checks read Status2 as updated by the ProcessError call
					// just made. The nested if makes the third failure fall through to the
					// rethrow.
					if (StatusMachine.Instance.ProcessError(ServerProxyType.AssestDisco, e) == AgentStatus.Normal2 || StatusMachine.Instance.Status2 == AgentStatus2.InvalidAssetSession || StatusMachine.Instance.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
						if (i < MAX_RETRIES - 1)
						{
							if (Logger.IsErrorEnabled)
								Logger.Error("Server Error 5000 or 4000 caught. retrying server.AssetDiscoJobList()...", e);

							// Blocks the calling thread for ten seconds between attempts, giving
							// the session state time to be renewed before the next request.
							Thread.Sleep(10000);
							continue;
						}
					throw e;
				}
			}
			return (T_MMS_AssetJobTask[])AggregateList.ToArray(typeof(T_MMS_AssetJobTask));
		}

		/// <summary>
		/// Submits discovery job results and returns the array the server gives back. Returns null
		/// for null or empty input without contacting the server, and also returns null when every
		/// attempt fails, since errors are logged rather than thrown.
		/// </summary>
		public int[] submitDiscoveryTask(string jobId, T_Data[] resultArray, bool jobCompleted)
		{
			int[] returnResult = null;

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Preparing to submit disco job task");
			}

			// Empty results are not submitted at all, so the server never sees a zero-length
			// submission for a discovery job.
			if (resultArray == null || resultArray.Length == 0)
			{
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Disco job returned empty data.");
				}

				return returnResult;
			}

			for (int i = 0; i < MAX_RETRIES; i++)
			{
				returnResult = null;

				try
				{
					ServerMMSExtended server = getServerMMS();
					string msg;
					int[] malformedTaskId = null;
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						// The server's reply message, result array and malformed task IDs all come
						// back through out parameters.
						server.DiscoveryJobSubmit(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), jobCompleted, resultArray, out msg, out returnResult, out malformedTaskId);
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}

					if (Logger.IsInfoEnabled)
					{
						Logger.Info("Successfully sent disco task, server returned: " + msg);
					}

					// Malformed task IDs reported by the server are only logged with the job ID;
					// the result array is still returned.
					if (malformedTaskId != null && malformedTaskId.Length > 0)
					{
						if (Logger.IsErrorEnabled)
						{
							Logger.Error("Malfomed task returned from central server for discovery job: " + jobId);
						}
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("Failed to submit disco job results to server: " + jobId);
					}

					// A failed attempt leaves returnResult null because it was reset at the top of
					// the loop.
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.DiscoveryJobSubmit()...", e);
						}

						continue;
					}
				}

				break;
			}

			return returnResult;
		}

		#region Interface Discovery

		/// <summary>
		/// Downloads interface discovery jobs in pages of 100 using the interface discovery
		/// session. Errors that are not retried are rethrown.
		/// </summary>
		public T_InterfaceJob[] getInterfaceTaskList()
		{
			System.Collections.ArrayList AggregateList = new System.Collections.ArrayList();
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				AggregateList.Clear();
				try
				{
					// Here the client is fetched inside the session lock, unlike most methods, so
					// the interface discovery lock is also held while getServerMMS runs.
					lock (StatusMachine.Instance.InterfaceDiscoSessionIDLock)
					{
						ServerMMSExtended server = getServerMMS();
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.InterfaceDisco);
						int count = server.InterfaceJobCount(session), counter = 0, curCount = 0;
						while (counter < count)
						{
							T_InterfaceJob[] jobArray = null;
							// The offset advances by curCount only after the page is added, and a
							// page of fewer than one entry ends the loop.
							jobArray = server.InterfaceJobList(session, counter, 100, out curCount);
							if (curCount < 1 || jobArray == null)
							{
								if (Logger.IsErrorEnabled)
									Logger.Error("getInterfaceTaskList the jobArray is NULL");
								break;
							}
							AggregateList.AddRange(jobArray);
							counter += curCount;
						}
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					break;
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.InterfaceDisco, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.DiscoveryJobSubmit()...", e);
						continue;
					}
					throw e;
				}
			}
			return (T_InterfaceJob[])AggregateList.ToArray(typeof(T_InterfaceJob));
		}		
		#endregion

		#region Task Submittal

		/// <summary>
		/// Submits scan task results and returns the server's result array. The server message and
		/// malformed task IDs come back as out values. errorStatus holds the classification of the
		/// last failure, or Normal after success. Failures are reported through errorStatus and a
		/// null return rather than thrown.
		/// </summary>
		public int[] submitTask(T_Data[] data, out int[] malFormedTaskId, out AgentStatus errorStatus, out string ServerMsg)
		{
			if (Logger.IsInfoEnabled)
				Logger.Info("Preparing to submit task...");

			int[] returnvalue = null;
			malFormedTaskId = null;
			errorStatus = AgentStatus.Normal;
			// The client is fetched once, before the loop, so retries reuse it even if
			// getServerMMS would have rebuilt it in the meantime.
			ServerMMSExtended server = getServerMMS();
			ServerMsg = "";

			for (int i = 0; i < MAX_RETRIES; i++)
			{
				errorStatus = AgentStatus.Normal;
				try
				{
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						server.TaskSubmit(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), data, out ServerMsg, out returnvalue, out malFormedTaskId);
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					if (Logger.IsInfoEnabled)
						Logger.Info("Successfully sent task, server returned: " + ServerMsg);
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
						Logger.Error("Failed to submit task: ");
					// Kept in the out parameter so the caller can tell a network error or stop
					// request from success; it is reset to Normal at each new attempt.
					errorStatus = StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e);
					if (errorStatus == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.TaskSubmit()...", e);
						continue;
					}
				}
				break;
			}

			data = null;
			return returnvalue;
		}

        /// <summary>
        /// Convenience overload that submits without a schedule type, which skips delta filtering,
        /// and discards the success flag.
        /// </summary>
        public int[] submitAssetDiscoTask(T_AssetData[] assetResult, int applianceID, int jobId, bool jobCompleted, string errorMessage, bool bIsFullScan)
        {
            bool bSuccess;
            return submitAssetDiscoTask(assetResult, applianceID, jobId, jobCompleted, errorMessage, bIsFullScan, null, out bSuccess);
        }

        /// <summary>
        /// Submits one asset discovery result set and returns an array holding jobId when the
        /// server flags the job as invalid, otherwise null. SuccessfulSubmission is true only when
        /// the call succeeded and the server asked for no table to be resent.
        /// </summary>
        public int[] submitAssetDiscoTask(T_AssetData[] assetResult, int applianceID, int jobId, bool jobCompleted, string errorMessage, bool bIsFullScan, string ScheduleType, out bool SuccessfulSubmission)
		{
            SuccessfulSubmission = false;
			int[] returnvalue = null;

			if (Logger.IsInfoEnabled)
				Logger.InfoFormat("jobId: {0} Preparing to submit asset job task. ScheduleType: {1}", jobId, ScheduleType);

			// A null error message is sent as an empty string.
			if (errorMessage == null)
				errorMessage = "";

			bool invalidJob = false;
			T_AssetResendList[] resendList = null;

            // Only interval, cron and recurring schedules, compared case-insensitively, go through
            // the delta filter. Any other type, or null, sends every table in full.
            if (ScheduleType != null
                && (ScheduleType.Equals(Keys.SCHEDULER_INTERVAL_BASED, StringComparison.OrdinalIgnoreCase)
                    || ScheduleType.Equals(Keys.SCHEDULER_CRON_BASED, StringComparison.OrdinalIgnoreCase)
					|| ScheduleType.Equals(Keys.SCHEDULER_RECURRING,StringComparison.OrdinalIgnoreCase)))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("jobId: {0} About to make deltas... assetResult.Length={1}", jobId, assetResult.Length);
                }

                // MakeDeltas works on the tables inside assetResult, so the same objects that are
                // submitted below carry the trimmed records, null record lists and delta flags.
                DataDeltaFilter.Instance.MakeDeltas(assetResult);

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("jobId: {0} Done making deltas. AssetResult.Length={1}", jobId, assetResult.Length);
                }
            }
            else
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("jobId: {0} Skip delta determination... assetResult.Length={1}", jobId, assetResult.Length);
                }
            }

			for (int i = 0; i < MAX_RETRIES; i++)
			{
				returnvalue = null;
				try
				{

					int session = 0;

					ServerMMSExtended server = getServerMMS();
					string ServerMsg = "OK";
					// The first asset's extraDetails is replaced, not appended to, with a single
					// TimeZoneOffset pair. This happens again on each attempt with the offset at
					// that moment.
					if (assetResult != null && assetResult.Length > 0)
					{
						T_KeyValuePair time_kv = new T_KeyValuePair();
						time_kv.Key = "TimeZoneOffset";
						// TimeSpan.ToString gives a form such as "05:30:00" or "-05:00:00".
						time_kv.Value = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();
						assetResult[0].extraDetails = new T_KeyValuePair[] { time_kv };
						if (Logger.IsDebugEnabled)
							Logger.DebugFormat("submitAssetDiscoTask: jobId: {0} TimeZoneOffSet ={1}", jobId, time_kv.Value);
					}

					// A Simple deployment submits under the scan task session and lock. Other
					// deployments use the asset discovery lock and session rules of
					// getAssetDiscoJobTaskList.
					if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Simple)
					{
						lock (StatusMachine.Instance.ScanTaskSessionIDLock)
						{
							session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
							invalidJob = server.AssetDiscoJobSubmit(session, jobId, jobCompleted, errorMessage, assetResult, out resendList);
						}
					}
					else
					{
						lock (StatusMachine.Instance.AssetDiscoverySessionIDLock)
						{
							// As in the job list, session stays 0 unless applianceID is 0.
							if (applianceID == 0)    //old API
								session = StatusMachine.Instance.GetSessionId(ServerProxyType.AssestDisco);

							invalidJob = server.AssetDiscoJobSubmit(session, jobId, jobCompleted, errorMessage, assetResult, out resendList);
						}
					}

					StatusMachine.Instance.Status = AgentStatus.Normal;

					if (Logger.IsInfoEnabled)
						Logger.Info("Successfully sent asset task, server returned: " + ServerMsg + ". The invalidJob flag is " + invalidJob);
                    // Set only after the server call returned; a later attempt after a failed one
                    // can still set it.
                    SuccessfulSubmission = true;
					
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
						Logger.ErrorFormat("Exception caught while submiting asset job results to server: JobID: {0} Exception :{1}", jobId, e);

					// Status2 is checked first, so an invalid asset session retries whatever
					// ProcessError returned. A plain Normal2 retries as well; anything else ends
					// the loop with SuccessfulSubmission still false.
					AgentStatus Status = StatusMachine.Instance.ProcessError(ServerProxyType.AssestDisco, e);
					// Check for Invalid Session Error  
					if (StatusMachine.Instance.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession || StatusMachine.Instance.Status2 == AgentStatus2.InvalidAssetSession)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
							Logger.Error("InvalidSession Error caught. Retrying server.AssetDiscoJobSubmit()... ", e);
						continue;
					}
					else	//* Check for 5000 error */
						if (Status == AgentStatus.Normal2)
						{
							if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
								Logger.Error("Server Error 5000 caught. retrying server.AssetDiscoJobSubmit()...", e);
							continue;
						}
				   
					if (Logger.IsErrorEnabled)
						Logger.Error("Failed to submit asset job results to server: " + jobId);
				}

				break;
			}
		  


			// Resend bookkeeping happens only after a successful call, since resendList stays null
			// otherwise.
			if (SuccessfulSubmission)
			{
				// Tables the server wants again are merged into the filter, so the next MakeDeltas
				// sends them in full and skips delta comparison for them.
				DataDeltaFilter.Instance.AddResendList(resendList);

				// invalidJob is the server's boolean answer; returning the job ID lets the caller
				// react to an invalid job.
				if (invalidJob)
				{
					returnvalue = new int[] { jobId };
				}

                // If one or more cim table have been added to the resend list, we don't want to set the delta marker until the resend list is empty
                // Instead of monitoring the return messages from the server, just set the 'has changes' to true and that will cause the scheduler to reschedule.
                if (resendList!=null && resendList.Length>0)
                {
                    SuccessfulSubmission = false;
                }
			}
			else
			{
				if (Logger.IsErrorEnabled)
					Logger.ErrorFormat("New:Failed to submit asset job results to server:{0} ", jobId);
			}

			return returnvalue;
		}

		/// <summary>
		/// Submits interface discovery results under the interface discovery session and returns
		/// the server's array. Failures are logged and yield null rather than an exception.
		/// </summary>
		public int[] submitInterfaceTask(T_InterfaceData[] resultArray, int jobId, bool jobCompleted)
		{
			int[] returnResult = null;

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Preparing to submit asset job task");
			}

			for (int i = 0; i < MAX_RETRIES; i++)
			{
				returnResult = null;

				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.InterfaceDiscoSessionIDLock)
					{
						string msg;
						int[] malformedJob;
						// Malformed job IDs and the server message come back as out values and are
						// only logged.
						returnResult = server.InterfaceJobSubmit(StatusMachine.Instance.GetSessionId(ServerProxyType.InterfaceDisco), jobCompleted, resultArray, out malformedJob, out msg);
						StatusMachine.Instance.Status = AgentStatus.Normal;

						if (Logger.IsInfoEnabled)
							Logger.Info("Successfully sent task, server returned: " + msg);

						if (malformedJob != null && malformedJob.Length > 0)
						{
							if (Logger.IsInfoEnabled)
							{
								Logger.Info("Malfomed task returned from central server for interface disco job " + jobId);
							}
						}
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("Failed to submit interface job results: " + jobId);
					}

					// A failed attempt leaves returnResult null because it was reset at the top of
					// the loop.
					if (StatusMachine.Instance.ProcessError(ServerProxyType.InterfaceDisco, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.InterfaceJobSubmit()...", e);
						}

						continue;
					}

				}

				break;
			}

			return returnResult;
		}
		#endregion

		#region RemoteExecution Task Submittal 
		
		/// <summary>
		/// Submits remote execution task results under the scan task session and returns the
		/// server's result array. It returns null when every attempt fails, as errors are logged,
		/// not thrown. jobId is used only in log messages.
		/// </summary>
		public int[] submitRemoteExectionTask(T_RemoteExecutionTaskResult[] resultArray, int jobId)
		{

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Preparing to submit asset job task");
			}
			int[] returnResult = null;
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				returnResult = null;
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int[] malformedJob;
						// The server's message is the return value, while the result and malformed
						// ID arrays come back through out parameters.
						string msg = server.RemoteExecutionTaskSubmit(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), resultArray, out returnResult, out malformedJob);
						StatusMachine.Instance.Status = AgentStatus.Normal;

						if (Logger.IsInfoEnabled)
							Logger.Info("Successfully submitted remote execution task, server returned: '" + msg + "' for TaskID:" + jobId);

						if (malformedJob != null && malformedJob.Length > 0)
						{
							if (Logger.IsInfoEnabled)
							{
								Logger.Info("Malfomed task returned from central server for remote excution task:" + jobId);
							}

						}
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("Failed to submit  remote execution task results: " + jobId);
					}
					
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.RemoteExecutionTaskSubmit()...", e);
						}

						continue;
					}
				}
				break;
			}
			return returnResult;
		}

		#region Remediation Task
		/// <summary>
		/// Fetches pending remediation actions in a single call capped at 25000 entries. The total
		/// count the server reports is not used for paging. Errors that are not retried are
		/// rethrown.
		/// </summary>
		public T_Action[] getRemediationTaskList()
		{
			T_Action[] remediations = null;
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int totalActionCount;
						// Any actions beyond the 25000 cap are not fetched in this call.
						remediations = server.RemediationActionList(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), 25000, out totalActionCount);
						StatusMachine.Instance.Status = AgentStatus.Normal;

					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.RemediationActionList()...", e);

						continue;
					}
					throw e;
				}
				break;
			}
			return remediations;
		}
		
		/// <summary>
		/// Sends remediation action results under the scan task session. Failures are logged and
		/// not rethrown, so the caller cannot tell success from failure. jobId appears only in log
		/// messages.
		/// </summary>
		public void remediationActionReport(T_ActionReport[] resultArray, int jobId, bool jobCompleted, string errorMessage)
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Preparing to submit asset job task");
			}
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					string msg = "";
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						msg = server.RemediationActionReport(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), resultArray);
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					if (Logger.IsInfoEnabled)
						Logger.Info("Successfully sent remediation action, server returned: " + msg);

				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("Failed to submit remediation action report: " + jobId);
					}
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.RemediationActionReport()...", e);
						}

						continue;
					}
				}
				break;
			}
		}

		#endregion

		#region Appliance Upgrade Status 
		/// <summary>
		/// Sends upgrade status with up to three attempts and logs failures instead of throwing.
		/// jobId appears only in log messages.
		/// </summary>
		public void submitApplianceUpgradeStatus(T_UpgradeStatusInfo upgradeStatusInfo, int jobId, bool jobCompleted, string errorMessage)
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Preparing to submit Appliance Upgrade Status info");
			}
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					
					// This uses the upgrade status lock rather than the scan task session lock, so
					// it can run alongside other scan task calls.
					lock (StatusMachine.Instance.ApplianceUpgradeStatusSendLock)
					{
						server.ApplianceUpgradeStatusSend(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), upgradeStatusInfo);
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					if (Logger.IsInfoEnabled)
						Logger.Info("Successfully sent Appliance Upgrade Status info.");

				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("Failed to submit  Appliance Upgrade Status info: " + jobId);
					}

					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.ApplianceUpgradeStatusSend()...", e);
						}

						continue;
					}
				}

				break;
			}
		}

        // Catch exception to prevent scheduler initialisation from failing
        public void SubmitUpgradeStatus(T_UpgradeStatusInfo upgradeStatusInfo, string jobId)
        {
            // The outer try catches anything thrown outside the inner retry handling, such as from
            // logging, so the method never throws to the scheduler.
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Preparing to submit Appliance Upgrade Status info");
                }

                for (int i = 0; i < MAX_RETRIES; i++)
                {
                    try
                    {
                        ServerMMSExtended server = getServerMMS();

                        lock (StatusMachine.Instance.ApplianceUpgradeStatusSendLock)
                        {
                            server.ApplianceUpgradeStatusSend(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), upgradeStatusInfo);
                            StatusMachine.Instance.Status = AgentStatus.Normal;
                        }

                        if (Logger.IsInfoEnabled)
                            Logger.Info("Successfully sent Appliance Upgrade Status info.");

                        // An explicit break on success, with another in the catch for
                        // non-retryable errors, replaces the single trailing break used elsewhere.
                        break;
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Failed to submit  Appliance Upgrade Status info: " + jobId);
                        }

                        if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
                        {
                            if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
                            {
                                Logger.Error("Server Error 5000 caught. retrying server.ApplianceUpgradeStatusSend()...", e);
                            }

                            continue;
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR: Failed to submit upgrade status. Error: {0}", e.Message);
                }
            }

        }
		#endregion

		#region Remote Action

		/// <summary>
		/// Downloads remote execution tasks in pages of 500. In XMPP mode the count call is skipped
		/// and exactly one page is requested. Errors are not rethrown; a non-retryable failure
		/// returns whatever pages were gathered before it.
		/// </summary>
		public T_RemoteExecutionTask[] getRemoteExecutionTaskList(bool isStartup,bool isXmpp)
		{
			System.Collections.ArrayList AggregateList = new System.Collections.ArrayList();
			
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				AggregateList.Clear();
				try
				{
					if (Logger.IsInfoEnabled)
						Logger.Info(" getRemoteExecutionTaskList called :: isXmpp is " + isXmpp);
					
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						int count;
						// With count forced to 1 the loop runs once, fetching up to 500 tasks from
						// offset 0 whatever the server actually holds.
						if (isXmpp)
							count = 1;
						else
							count = server.RemoteExecutionTaskCount(session, isStartup);
						int candCopied = 0, counter = 0;

						if (Logger.IsInfoEnabled)
							Logger.Info(" getRemoteExecutionTaskList called :: List Start");


						// The counter advances by the server's copied count; a page of fewer than
						// one entry or a null page ends the loop.
						while (counter < count)
						{
							T_RemoteExecutionTask[] jobArray = null;
							jobArray = server.RemoteExecutionTaskList(session, counter, 500, isStartup, out candCopied);
							counter += candCopied;
							if ( candCopied<1 || jobArray == null)
							{
								if (Logger.IsErrorEnabled)
									Logger.Error("getTaskList the jobArray is NULL");
								break;
							}
							
							AggregateList.AddRange(jobArray);
						}

						StatusMachine.Instance.Status = AgentStatus.Normal;
					}

					if (Logger.IsInfoEnabled)
						Logger.Info(" getRemoteExecutionTaskList called :: List End");
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.RemoteExecutionTaskList()...", e);
						continue;
					}
				}
				break;
			}

			return (T_RemoteExecutionTask[])AggregateList.ToArray(typeof(T_RemoteExecutionTask));
		}

		#endregion

		#endregion

		#region Management Task related

		/// <summary>
		/// Fetches management tasks in one call. It returns null when every attempt fails, and
		/// unlike most fetches it does not reset the agent status to Normal on success.
		/// </summary>
		public T_ManagementTask[] GetManagementTasks(bool isStartup)
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("GetManagementTasks - begin");
			}

			T_ManagementTask[] mgmtTaskConfig = null;
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						mgmtTaskConfig = server.ManagementTaskList(session, isStartup);
					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. Retrying server.ManagementTaskList...", e);
						}
						continue;
					}
				}
				break;
			}

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("GetManagementTasks - end");
			}

			return mgmtTaskConfig;
		}

		#region Check Config 

		/// <summary>
		/// Fetches configuration check entries through ApplianceCheckConfig2. It returns null if
		/// every attempt fails and leaves the agent status untouched on success.
		/// </summary>
		public T_CheckConfig[] CheckConfig()
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("CheckConfig - begin");
			}

			T_CheckConfig[] chkCfg = null;
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						chkCfg = server.ApplianceCheckConfig2(session);
					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. Retrying server.ApplianceCheckConfig...", e);
						}
						continue;
					}
				}
				break;
			}

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("CheckConfig - end");
			}

			return chkCfg;
		}

		public T_Config[] GetConfig(string[] configTypes)
		{
			return GetConfig(configTypes, null);
		}

		/// <summary>
		/// Requests the given configuration types with optional input parameters. It returns the
		/// server's array, or null after failure. The one-argument overload passes null parameters.
		/// </summary>
		public T_Config[] GetConfig(string[] configTypes, T_Config[] InputParameters)
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("GetConfig - begin");
			}

			T_Config[] chkCfg = null;
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						chkCfg = server.ApplianceGetConfig(session, configTypes, InputParameters);
					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. Retrying server.ApplianceCheckConfig...", e);
						}
						continue;
					}
				}
				break;
			}

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("GetConfig - end");
			}

			return chkCfg;
		}

		/// <summary>
		/// Reports component status for this appliance ID and returns the server's reply string, or
		/// null if no attempt succeeded.
		/// </summary>
		public string ComponentStatusUpdate(T_Config[] configUpdate)
		{
			if (Logger.IsInfoEnabled)
			{
				Logger.Info("ComponentStatusUpdate - begin");
			}

			string chkCfg = null;
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						chkCfg = server.ComponentStatusUpdate(session, ApplianceConfig.Instance.ApplianceID, configUpdate);
					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. Retrying server.ApplianceCheckConfig...", e);
						}
						continue;
					}
				}
				break;
			}

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("ComponentStatusUpdate - end");
			}

			return chkCfg;
		}

		#endregion

		#endregion

		#region GetModules
		/// <summary>
		/// Fetches the full module list and logs one line per module at debug level. It returns
		/// null when every attempt fails, since errors are classified but not thrown.
		/// </summary>
		public T_MMS_Module[] ListModules()
		{
			T_MMS_Module[] modules = null;
			
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				modules = null;
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
						server.ModuleListAll(session, out modules);
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
					// The debug text is built for every module even when debug logging is off;
					// only the final write is guarded.
					string debugMsg = "Retrieved Module List from Central Server." + Environment.NewLine;
					foreach (T_MMS_Module module in modules)
					{
						debugMsg += string.Format("ServiceID: {0}, ModuleID: {1}, FileName: {2}, ClassName: {3}, DownloadPath: {4}, Checksum: {5}, SchedulerType: {6} {7}", module.ServiceID, module.ModuleID, module.Filename, module.Classname, module.DownloadPath, module.Checksum, module.SchedulerType, Environment.NewLine);
					}
					if (Logger.IsDebugEnabled)
						Logger.Debug(debugMsg);
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.ModuleListAll()...", e);
						continue;
					}
				}
				break;
			}
			return modules;
		}
		#endregion

		#region Basic Communications

		/// <summary>
		/// Pings the server for the appliance of the given proxy type, switching proxy modes on
		/// network errors until a ping succeeds or the rotation returns to the mode first used.
		/// Other errors end the loop at once. The result is Normal after success, or the status
		/// from ProcessError.
		/// </summary>
		public AgentStatus Ping(ServerProxyType ProxyType)
		{
			AgentStatus agentStatus = AgentStatus.Normal;

			// Remember the proxy used to know when to stop trying
			ProxyConfig savedProxyConfig = currentProxyConfig;

			ServerMMSExtended server = null;
			// Starting from System, a network failure retries with Bypass, then rotates to
			// AgentConfig, which falls back to System when no agent proxy is configured. That
			// matches the saved mode and stops the loop after two pings.
			do {
				try {
					if (Logger.IsInfoEnabled)
						Logger.Info ("Pinging the central server...");

					if (server == null) {
						server = getServerMMS ();
						// Building the client may switch the mode, so the rotation ends at the
						// mode the first attempt really used.
						savedProxyConfig = currentProxyConfig;
					}

					server.AppliancePing(StatusMachine.Instance.GetApplianceId(ProxyType));
				} catch (Exception e) {
					// Each failure is classified, so the returned status reflects the most recent
					// error.
					agentStatus = StatusMachine.Instance.ProcessError(ProxyType, e);

					if (agentStatus == AgentStatus.NetworkError) {
						// Network error, try different proxy configurations
						server.Proxy = GetNextProxy ();

						// The client keeps the rotated proxy after the loop, so later calls use
						// the last mode tried until the client is rebuilt.
						if (currentProxyConfig == savedProxyConfig) {
							agentStatus = StatusMachine.Instance.ProcessError (ProxyType, e);
							break;
						}

						continue;
					}
				}


				break;
			} while (true);

			return agentStatus;
		}

		/// <summary>
		/// Opens a new server session for the proxy type and returns its ID, or -1 when no attempt
		/// succeeded. Stop status short-circuits without contacting the server. agentStatus carries
		/// the last error classification.
		/// </summary>
		public int SessionHello(ServerProxyType ProxyType, out AgentStatus agentStatus)
		{
			int sessionID = -1;
			agentStatus = AgentStatus.Normal;
			// While the agent is stopping, no new session is opened and the caller gets -1 with
			// Stop.
			if (StatusMachine.Instance.Status == AgentStatus.Stop)
			{
				agentStatus = AgentStatus.Stop;
				return sessionID;
			}
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("Calling SessionHello for Appliance ID: {0}, ServerProxyType: {1}.", StatusMachine.Instance.GetApplianceId(ProxyType), ProxyType.ToString());
					}
					// The local UTC offset at the time of the call is sent as a TimeSpan string,
					// e.g. "-05:00:00", with the agent and appliance versions and OS details.
					System.TimeSpan currentTimeZone = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
					server.SessionHello(ApplianceConfig.Instance.Version, ApplianceConfig.Instance.ApplianceVersion, ApplianceConfig.Instance.AgentOSID, ApplianceConfig.Instance.AgentOS, StatusMachine.Instance.GetApplianceId(ProxyType), currentTimeZone.ToString(), out sessionID);
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("ServerHello: New session ID retrieved: {0} for ApplianceID: {1}, ServerProxyType: {2}, CurrentTimeZone: {3}", sessionID, StatusMachine.Instance.GetApplianceId(ProxyType), ProxyType.ToString(), currentTimeZone.ToString());
					}
				}
				catch (Exception e)
				{
					agentStatus = StatusMachine.Instance.ProcessError(ProxyType, e);
					if (agentStatus == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.SessionHello().", e);
						}
						continue;
					}
				}
				break;
			}
			return sessionID;
		}

		/// <summary>
		/// Closes the cached session of the given kind, if one exists, and clears it from
		/// StatusMachine. Any proxy type other than asset or interface discovery is treated as a
		/// scan task session.
		/// </summary>
		public void SessionQuit(ServerProxyType ProxyType)
		{
			int SID;
			if (ProxyType == ServerProxyType.AssestDisco)
				SID = StatusMachine.Instance.GetCachedSessionId(ServerProxyType.AssestDisco);
			else if (ProxyType == ServerProxyType.InterfaceDisco)
				SID = StatusMachine.Instance.GetCachedSessionId(ServerProxyType.InterfaceDisco);
			else
				SID = StatusMachine.Instance.GetCachedSessionId(ServerProxyType.ScanTask);

			try
			{
				// A session ID of zero or below means nothing is open, so no call is made.
				if (SID > 0)
				{
					string quitmsg;
					ServerMMSExtended server = getServerMMS();
					if (Logger.IsInfoEnabled)
						Logger.InfoFormat("Close the current session with id = {0}", SID);
					server.SessionQuit(SID, true, out quitmsg);
					if (Logger.IsInfoEnabled)
						Logger.InfoFormat("quit returned message: {0}", quitmsg);
					// The cached ID is cleared only after the server accepted the quit. On an
					// exception it stays cached and the error is only logged.
					StatusMachine.Instance.ClearSessionId(ProxyType);
				}
			}
			catch (Exception e)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(e, e);
				}
			}
		}

		/// <summary>
		/// Submits the network checker log under the fixed log type "NETWORK_CHECK_LOG".
		/// </summary>
		public bool submitCheckerLog(byte[] contents)
		{
			if (Logger.IsInfoEnabled)
				Logger.Info("Preparing to submit checker log");

			return submitLog("NETWORK_CHECK_LOG", contents);
		}

		/// <summary>
		/// Uploads a log of the given type under the scan task session. Returns true only when the
		/// server call returned; failures are logged and yield false.
		/// </summary>
		public bool submitLog(string logType, byte[] contents)
		{
			bool bSuccess = false;

			string ServerMsg;

			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						server.ApplianceLogSubmit(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), logType, contents, out ServerMsg);
					}
					if (Logger.IsInfoEnabled)
						Logger.Info("ApplianceLogSubmit returned: " + ServerMsg);

					bSuccess = true;
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.ApplianceLogSubmit()...", e);
						}

						continue;
					}
					if (Logger.IsErrorEnabled)
						Logger.Error("Failed to submit log: " + e.Message);
				}
				break;
			}
			return bSuccess;
		}
		#endregion

		#region Self Registration

		/// <summary>
		/// Registers this appliance and returns true on success with the new ID. Proxy rotation on
		/// network errors does not use up attempts until the rotation returns to the first mode.
		/// waitminutes tells the caller how long to wait before trying again after failure.
		/// </summary>
		public bool applianceSelfRegistration(T_ApplianceRegistration selfReg, out int applianceID, out int waitminutes, out String msg)
		{
			bool bSuccess = false;
			ProxyConfig savedProxyConfig = currentProxyConfig;
			ServerMMSExtended server = null;
			applianceID = -1;
			// Defaults before any call: ID -1 and a one minute wait, which a retryable busy error
			// keeps until the last attempt.
			waitminutes = 1;
			msg = null;

			if (Logger.IsInfoEnabled) {
				Logger.Info ("Preparing to register appliance");
			}

			for (int i = 0; i < MAX_RETRIES; i++) {
				try {
					if (server == null) {
						// Asks for a plain client, but getServerMMS builds one only on a URI
						// change and swaps it for a compressed one while config enables
						// compression. The mode is saved after the build, since building can
						// downgrade it.
						server = getServerMMS (false);
						savedProxyConfig = currentProxyConfig;
					}
                    // The shared client's timeout is raised to five minutes for registration and
                    // stays at that value for later calls until the client is rebuilt.
                    server.Timeout = 300000;

					applianceID = server.ApplianceRegistration (
						selfReg,
						Utility.GetTimeZoneString (),
						out msg);

					if (Logger.IsInfoEnabled) {
						Logger.Info ("ApplianceRegistration returned: " + msg);
					}

					bSuccess = true;
				} catch (Exception e) {
					AgentStatus agentStatus = StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e);

					if (agentStatus == AgentStatus.NetworkError) {
						// Network error, try different proxy configurations
						server.Proxy = GetNextProxy ();

						if (currentProxyConfig != savedProxyConfig) {
							// Undoing the loop increment lets each proxy mode get a fresh attempt.
							// Once GetNextProxy lands back on the saved mode, the network error
							// counts against the three attempts.
							i--;
						}

						continue;
					}

					msg = e.Message;

					// The server's error code is read from the start of the exception message. A
					// busy "5000" is retried, and after the last attempt the caller is told to
					// wait fifteen minutes.
					if (msg.StartsWith ("5000")) {
						if (i < MAX_RETRIES - 1) {
							if (Logger.IsErrorEnabled) {
								Logger.Error ("Server Error 5000 caught. retrying server.ApplianceSelfRegistration()...", e);
							}
						} else {
							// Server Busy, sleep 15 minutes if not successful 
							// after retry is done.
							waitminutes = 15;
						}
						continue;
					} else if (msg.StartsWith ("8500")) {
                        SoapException soapException = e as SoapException;
						if (soapException.Detail.HasChildNodes)
						{
							// For "8500" the wait time is taken from any detail child element
							// named "string", for example "30" gives thirty minutes. Text that is
							// not an integer gives fifteen. The loop then ends without retrying.
							foreach (System.Xml.XmlNode childNode in soapException.Detail.ChildNodes)
							{
								string xName = childNode.Name;
								switch (xName)
								{
									case "string":
										if (!int.TryParse(childNode.InnerText, out waitminutes))
										{
											waitminutes = 15;
										}
										break;
									default:
										break;
								}
							}
						}
					} else {
						// Any other error ends registration with a fifteen minute wait.
						if (Logger.IsErrorEnabled) {
							Logger.Error ("Failed to register appliance: " + msg);
						}

						// Unkown Error, sleep 15 minutes if not successful
						// before last retry.
						waitminutes = 15;
					}
				}
				break;
			}
			return bSuccess;
		}
		#endregion

        /// <summary>
        /// Tries each backup server URI in turn with a ping on the shared client. The first that
        /// answers is saved as the default server and Normal is returned, leaving the client
        /// pointed at it. If none answers, the client's URL is restored to the configured URI and
        /// the last classified error is returned.
        /// </summary>
        public AgentStatus TestServerEndPoints(int ApplianceId)
        {
            AgentStatus agentStatus = AgentStatus.Normal;
            ServerMMSExtended server = getServerMMS();
            try
            {
                if (Logger.IsErrorEnabled)
                    Logger.Error(server.Url + " Host not reachable, preparing to try alternate endpoint.");

                string[] backupServers = ServerConfig.Instance.GetBackupServerUri();

                // Backup URIs are tried in the order configuration returns them.
                foreach (string endpoint in backupServers)
                {
                    // A loopback endpoint is only warned about; it is still tried like any other.
                    if (endpoint.CompareTo("127.0.0.1") == 0 || String.Compare(endpoint, "localhost", true)==0)
                    {
                        if (Logger.IsWarnEnabled)
                            Logger.Warn("Alternate endpoint is a localhost ...");
                    }

                    server.Url = endpoint;
                    if (Logger.IsErrorEnabled)
                        Logger.Error("Trying endpoint: " + serverMMS.Url);
                    try
                    {
                        server.AppliancePing(ApplianceId);
                         // ping succeeded, save the working host name in the configuration
                        Uri uri = new Uri(endpoint);
                        // Only the host part of the working URI is saved, through
                        // ServerConfig.MakeDefaultServerIP.
                        ServerConfig.Instance.MakeDefaultServerIP(uri.Host);
                        return AgentStatus.Normal;
                    }
                    catch (Exception e)
                    {
                        agentStatus = StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e);
                        if (Logger.IsErrorEnabled)
                            Logger.ErrorFormat("Alternate endpoint {0} did not work, trying the next endpoint ...", server.Url);
                    }
                }
            }
            catch (Exception ex)
            {
                agentStatus = StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, ex);
                if (Logger.IsErrorEnabled)
                    Logger.Error(ex, ex);
            }

            // Pinging of other endpoints failed , so restore the endpoint
            server.Url = ServerConfig.Instance.GetServerUri();

            // Reached only when no backup endpoint answered or the list could not be read.
            if (Logger.IsErrorEnabled)
                Logger.Error("Alternate endpoint did not work, reverted to default: " + server.Url);
            return agentStatus;
        }
        
        #region StateMachine 
        /// <summary>
        /// Fetches task state, status and priority settings into cfgValue, which is null before the
        /// first success. Errors that are not retried are rethrown.
        /// </summary>
        public void getTaskStateStatusPriority(out T_TasksStateStatusPriority[] cfgValue)
        {
            cfgValue = null;
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                try
                {
                    ServerMMSExtended server = getServerMMS();
                    lock (StatusMachine.Instance.ScanTaskSessionIDLock)
                    {
                        cfgValue = server.GetTaskStateStatusPriority(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask));
                        StatusMachine.Instance.Status = AgentStatus.Normal;
                    }
                }
                catch (Exception e)
                {
                    if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.Error("Server Error 5000 caught. retrying server.GetTaskStateStatusPriority()...", e);
                        continue;
                    }
                    throw e;
                }
                break;
            }
        }

        /// <summary>
        /// Overload of submitTask for results that carry task state, with the same retry,
        /// single-client and errorStatus rules.
        /// </summary>
        public int[] submitTask(T_DataWithState[] data, out int[] malFormedTaskId, out AgentStatus errorStatus, out string ServerMsg)
        {
            if (Logger.IsInfoEnabled)
                Logger.Info("Preparing to submit task with state...");

            int[] returnvalue = null;
            malFormedTaskId = null;
            errorStatus = AgentStatus.Normal;
            ServerMMSExtended server = getServerMMS();
            ServerMsg = "";
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                errorStatus = AgentStatus.Normal;
                try
                {
                    lock (StatusMachine.Instance.ScanTaskSessionIDLock)
                    {
                        server.TaskSubmit(StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), data, out ServerMsg, out returnvalue, out malFormedTaskId);
                        StatusMachine.Instance.Status = AgentStatus.Normal;
                    }
                    if (Logger.IsInfoEnabled)
                        Logger.Info("Successfully sent task, server returned: " + ServerMsg);
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.Error("Failed to submit task with state: ");
                    errorStatus = StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e);
                    if (errorStatus == AgentStatus.Normal2)
                    {
                        if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
                            Logger.Error("Server Error 5000 caught. retrying server.TaskSubmit()...", e);
                        continue;
                    }
                }
                break;
            }

            data = null;
            return returnvalue;
        }        
        #endregion

        #region Appliance State Machine Messages
        /// <summary>
        /// Tells the server this appliance has restarted, under the scan task session. A reply
        /// other than "OK" in any letter case is only warned about. Errors that are not retried are
        /// rethrown.
        /// </summary>
        public void SendApplianceRestartedMessage()
		{
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					string msg = "";
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						if (Logger.IsDebugEnabled) {
							Logger.DebugFormat("Send ApplianceRestarted (SessionID: {0}, Applianceid: {1})", StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), ApplianceConfig.Instance.ApplianceID);
						}
						msg = server.ApplianceRestarted(
							StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), 
							ApplianceConfig.Instance.ApplianceID);

						// ToUpper makes "ok" and "Ok" count as acceptance.
						if (msg.ToUpper() != "OK" && Logger.IsWarnEnabled) {
							Logger.Warn("OK reponse not received for SendApplianceRestartedMsg()...");
						}
						StatusMachine.Instance.Status = AgentStatus.Normal;
					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("Server Error 5000 caught. retrying server.SendApplianceRestartedMessage()...", e);
						continue;
					}
					throw e;
				}
				break;
			}
		}
        #endregion

		#region Quanratine related
		/// <summary>
		/// Submits quarantined items for this appliance. It returns true after an accepted call,
		/// and any failure that is not retried is rethrown after its stack trace is logged.
		/// </summary>
		public bool SubmitQuarantineInfo(T_QuarantinedItem[] T_Quarantined)
		{

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("SubmitQuarantineInfo - begin");
			}
			bool isSuccess = false;
			string msg = "";
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					msg = "";
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Preparing to Submit QuarantineInfo");
                    }
					lock (StatusMachine.Instance.ScanTaskSessionIDLock)
					{
						if (Logger.IsDebugEnabled)
						{
							Logger.DebugFormat("Send SubmitQuarantineInfo (SessionID: {0}, Applianceid: {1})", StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask), ApplianceConfig.Instance.ApplianceID);
						}

						msg = server.QuarantinedItemsSubmit(
							StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask),
							ApplianceConfig.Instance.ApplianceID, T_Quarantined);

						// A reply other than "OK" still counts as success; only a warning is
						// logged.
						if (msg.ToUpper() != "OK" && Logger.IsWarnEnabled)
						{
							Logger.Warn("OK reponse not received for SubmitQuarantineInfo()...");
						}

						StatusMachine.Instance.Status = AgentStatus.Normal;
						isSuccess = true;
					}
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2 && i < MAX_RETRIES - 1)
					{
						if (Logger.IsErrorEnabled)
							Logger.Error("SubmitQuarantineInfo : Server Error 5000 catched. retrying server.QuarantinedItemsSubmit()...", e);
						continue;
					}

					if (Logger.IsErrorEnabled)
						Logger.Error("SubmitQuarantineInfo :" + e.StackTrace);

					throw e;
				}
				break;
			}

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("SubmitQuarantineInfo - end");
			}
			return isSuccess;
		}

		#endregion
		
		/// <summary>
		/// Asks the server whether an asset job or task is still valid. The result starts as true
		/// and is kept when every attempt fails, so a task is treated as valid unless the server
		/// answers otherwise.
		/// </summary>
		public bool GetTaskValidity(int TaskID, string TaskType)
		{
			bool result = true;
			
			if (Logger.IsInfoEnabled)
				Logger.InfoFormat("Task validity check - started for TaskID={0}, Type={1}", TaskID, TaskType);
			
			for (int i = 0; i < MAX_RETRIES; i++)
			{
				try
				{
					ServerMMSExtended server = getServerMMS();
					int applianceID = ApplianceConfig.Instance.ApplianceID;
					// "Asset" is matched case-sensitively and switches to the asset discovery
					// appliance ID. The asset discovery session ID is sent for every task type.
					if (TaskType.Equals("Asset"))
						applianceID = DiscoveryConfig.Instance.AssetDiscoApplianceID;
						
					result = server.CheckAssetJobOrTaskValidity(StatusMachine.Instance.GetSessionId(ServerProxyType.AssestDisco), applianceID, TaskID, TaskType);
				}
				catch (Exception e)
				{
					if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
					{
						if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
						{
							Logger.Error("Server Error 5000 caught. retrying server.CheckAssetJobOrTaskValidity()...", e);
						}

						continue;
					}
					
					if (Logger.IsErrorEnabled)
						Logger.Error("Task validity check Failed: " + e.Message);
				}
				
				if (Logger.IsInfoEnabled)
					Logger.InfoFormat("Task validity check - completed for TaskID={0}, Type={1}. IsValid={2}", TaskID, TaskType,result);
					
				break;
			}
			
			return result;
		}

        #region Patch related
        /// <summary>
        /// Uploads rows for one patch metadata table and returns true once the server call
        /// completes, or false after all attempts fail or a non-retryable error occurs.
        /// </summary>
        public bool SubmitPatchMetatdata(string tableName, T_KeyValuePair[][] submission)
        {
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                try
                {
                    lock (StatusMachine.Instance.ScanTaskSessionIDLock)
                    {              
                        ServerMMSExtended server = getServerMMS();
                        int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
                        server.PatchSubmitTableData(session, tableName, submission);

                        StatusMachine.Instance.Status = AgentStatus.Normal;
                        // Returning from inside the lock releases it and skips the retry loop
                        // entirely.
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Failed to submit " + tableName + " metedata to server. {0}", e);
                    }

                    if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
                    {
                        if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
                        {
                            Logger.Error("Server Error 5000 caught. retrying server.SubmitPatchMetatdata()...");
                        }

                        continue;
                    }                                    
                }

                break;
            }
            return false;
        }
        #endregion

        #region Appliance Action related
        /// <summary>
        /// Sends appliance action updates under the dedicated action update lock. Returns true on
        /// success and false after failure; errors are logged, not thrown.
        /// </summary>
        public bool SubmitApplianceActionUpdate(T_ApplianceAction[] actionDetail)
        {
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                try
                {
                    lock (StatusMachine.Instance.ApplianceActionUpdateLock)
                    {
                        ServerMMSExtended server = getServerMMS();
                        int session = StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
                        server.ApplianceActionUpdate(session, ApplianceConfig.Instance.ApplianceID, actionDetail);
                        StatusMachine.Instance.Status = AgentStatus.Normal;
                        return true;
                    }
                }

                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(" *** ERROR *** Failed to submit appliance action update to server. {0}", e.Message);
                    }

                    if (StatusMachine.Instance.ProcessError(ServerProxyType.ScanTask, e) == AgentStatus.Normal2)
                    {
                        if (i < MAX_RETRIES - 1 && Logger.IsErrorEnabled)
                        {
                            Logger.Error("Server Error 5000 caught. retrying server.SubmitApplianceActionUpdate().... Will try again.");
                        }

                        continue;
                    }
                }

                break;
            }
            return false;
        }
        #endregion

		/// <summary>
		/// The attempt count every retry loop reads; 3 means at most three server calls per method
		/// call, apart from proxy rotation in Ping and registration.
		/// </summary>
		private int MAX_RETRIES = 3;

		#region internal class : DataDeltaFilter

		/// <summary>
		/// Process-wide record of what each asset upload already carried. _SentHashes maps
		/// "ip_table" keys to the last sent content hash. _ResendList maps each IP to tables the
		/// server wants in full. The delta makers build record-level differences for selected
		/// tables.
		/// </summary>
		private class DataDeltaFilter
		{
			#region ** Fields **

			/// <summary>
			/// Logger, created together with the singleton instance
			/// </summary>
			private static AgentLog logger;

			/// <summary>
			/// Static lock.
			/// </summary>
			private static object syncRoot = new object();

			/// <summary>
			/// Singleton instance.
			/// </summary>
			private static volatile DataDeltaFilter _Instance = null;

			/// <summary>
			/// A map between table key and content hash sent up in the last packet
			/// </summary>
			protected Dictionary<string, string> _SentHashes;

			/// <summary>
			/// A map of IP address and a list of table names that must be resent due to server changes
			/// </summary>
			protected Dictionary<string, StringCollection> _ResendList;

			/// <summary>
			/// Instance of the delta maker factory
			/// </summary>
			/// <remarks>
			/// Simple versions can be made to compare at the table level. More complex factories can
			/// Do diffs at the record level
			/// </remarks>
			private DeltaMakerFactory _DeltaMakers;

			#endregion
			#region ** Properties **

			/// <summary>
			/// Get the singleton instance of this class.
			/// </summary>
			public static DataDeltaFilter Instance
			{
				// Double-checked creation: the volatile field lets the first check skip the lock
				// once built, and the second check inside the lock stops two threads from each
				// building an instance.
				get
				{
					if (_Instance == null)
					{
						lock (syncRoot)
						{
							if (_Instance == null)
							{
								// The logger is assigned before the instance is published, so any
								// caller that sees a non-null _Instance also sees the logger.
								logger = new AgentLog(log4net.LogManager.GetLogger(typeof(DataDeltaFilter)));
								_Instance = new DataDeltaFilter();
							}
						}
					}

					return _Instance;
				}
			}
			#endregion

			#region ** Construct and Destruct **

			/// <summary>
			/// Starts with no hashes and no resend entries, so the first upload after process start
			/// compares against nothing.
			/// </summary>
			protected DataDeltaFilter()
			{
				_SentHashes = new Dictionary<string, string>();
				_ResendList = new Dictionary<string, StringCollection>();
				// "Patch" and "QuarantinedExchangeItems" get record-level deltas; every other
				// table passes through unchanged unless its whole hash matches.
				_DeltaMakers = new DeltaMakerFactoryOne("Patch", "QuarantinedExchangeItems");
			}

			#endregion
			#region ** Methods **

			#region ** Method : void AddResendList(T_AssetResendList[] resendList) **
			/// <summary>
			/// Merges the server's resend requests into _ResendList by primary IP without adding a
			/// table name already listed for that IP. Null or empty input is ignored.
			/// </summary>
			public void AddResendList(T_AssetResendList[] resendList)
			{
				if (resendList == null || resendList.Length == 0)
				{
					return;
				}

				// The dictionary itself is the lock object, shared with the removal done in
				// MakeDeltas.
				lock (_ResendList)
				{
					foreach (T_AssetResendList list in resendList)
					{
						StringCollection applianceResendList;

						if (!_ResendList.TryGetValue(list.primaryIP, out applianceResendList))
						{
							applianceResendList = new StringCollection();
							_ResendList.Add(list.primaryIP, applianceResendList);
						}

						// StringCollection.Contains compares exactly, so "patch" and "Patch" would
						// both be stored, though lookups below ignore case.
						foreach (string item in list.resendCimList)
						{
							if (!applianceResendList.Contains(item))
							{
								applianceResendList.Add(item);
								logger.InfoFormat("UpdateResend List: IP :{0}, TableName: {1} added", list.primaryIP, item);
							}
						}
					}
				}
			}
			#endregion

			#region Method: void MakeDeltas(T_AssetData[] Assets)
			
			/// <summary>
			/// For each table of each asset, decides whether to send it in full, drop its records,
			/// or replace it with a record-level delta. It then remembers the outgoing hash. The
			/// tables in Assets are changed in place.
			/// </summary>
			public void MakeDeltas(T_AssetData[] Assets)
			{
				if (logger.IsInfoEnabled)
				{
					logger.Info("MakeDeltas - begin");
				}

				try
				{
					if (Assets == null || Assets.Length == 0)
						return;

					foreach (T_AssetData data in Assets)
					{
						// A table on the resend list goes in full and leaves the list. A hash
						// equal to the last sent one drops the records. Otherwise a table not yet
						// marked delta goes through its delta maker.
						for (int i = 0; i < data.cimData.Length; i++)
						{
							T_CimData table = data.cimData[i];

							string key = MakeKey(data.primaryIP, table);
							string hash = null;

							// No stored hash leaves lastContentHash null, which marks a first
							// upload for this IP and table.
							if (_SentHashes.ContainsKey(key))
							{
								hash = _SentHashes[key];
							}

							// Set the baseline content hash so the server knows we're doing deltas.
							// This content hash will not be trusted
							table.lastContentHash = hash;

							// If we have data on the full list queue, don't do deltas
							if (IsTableOnResendList(data.primaryIP, table.cimTableName))
							{
								lock (_ResendList)
								{
									// Removing here means only the next upload of this table is
									// forced to be full.
									RemoveTableToResend(data.primaryIP, table.cimTableName);
								}
							}
							else if (table.contentHash == hash)
							{
								// The server already has this table, so don't send it.
								table.cimRecords = null;
								table.delta = true;
							}
							else if (!table.delta)
							{
								// This table needs to be scrutinized and sent only if changes exist, or
								// is a brand new table.
								IDeltaMaker maker = _DeltaMakers.GetDeltaMaker(data.primaryIP, table);
								// The returned table replaces the array slot, so a record-level
								// maker's new table, not the original, is what gets submitted.
								data.cimData[i] = maker.MakeDeltaTable(data.primaryIP, table);
							}

							// Records the hash of whatever is now in the slot. For a record-level
							// delta that is the hash the maker copied from its cache.
							_SentHashes[key] = data.cimData[i].contentHash;
						}
					}
				}
				finally
				{
					if (logger.IsInfoEnabled)
					{
						logger.Info("MakeDeltas - end");
					}
				}
			}

			#endregion

			#region ** Method : bool IsTableOnResendList(string ip, string tableName) **
			/// <summary>
			/// Case-insensitive lookup of a table name in one IP's resend list. An IP with no entry
			/// returns false and logs that its list is empty.
			/// </summary>
			public bool IsTableOnResendList(string ip, string tableName)
			{
				StringCollection applianceResendList;

				if (_ResendList.TryGetValue(ip, out applianceResendList))
				{
					foreach (string item in applianceResendList)
					{
						if (item.Equals(tableName, StringComparison.OrdinalIgnoreCase))
						{
							logger.InfoFormat("IsTableOnResendList : IP :{0}, TableName: {1} need to be resent", ip, tableName);
							return true;
						}
					}
				}
			    else
			    {
                    // An IP is absent both when the server never listed it and after
                    // RemoveTableToResend emptied its list.
                    logger.InfoFormat("IsTableOnResendList: ResendList is empty. IP:{0}", ip);
			    }

				return false;
			}

			/// <summary>
			/// Removes the first case-insensitive match for the table and drops the IP entry once
			/// its list is empty. The caller holds the _ResendList lock.
			/// </summary>
			private void RemoveTableToResend(string ip, string tableName)
			{
				StringCollection applianceResendList;

				if (_ResendList.TryGetValue(ip, out applianceResendList))
				{
					foreach (string item in applianceResendList)
					{
						if (item.Equals(tableName, StringComparison.OrdinalIgnoreCase))
						{
							applianceResendList.Remove(item);
							logger.InfoFormat("RemoveTableToResend : IP :{0}, TableName: {1} removed from ResendList", ip, tableName);
							if (applianceResendList.Count == 0)
							{
								_ResendList.Remove(ip);
								logger.InfoFormat("RemoveTableToResend : ResendList set as empty for IP {0}", ip, tableName);
							}
							// The collection was just changed, so enumeration must stop here;
							// continuing the foreach would throw.
							break;
						}
					}
				}
			}
			#endregion
			
			#region ** Method : string MakeKey(string ip, T_CimData table) **
			protected string MakeKey(string ip, T_CimData table)
			{
				return ip + "_" + table.cimTableName;
			}
			#endregion

			#region ** abstract internal class : DeltaMakerFactory **

			/// <summary>
			/// Defines the behavior for a factory that generates Delta makers.
			/// 
			/// This was made to be abstract because there may be a default
			/// implementation, and a record-level diff used for SOPB
			/// </summary>
			private abstract class DeltaMakerFactory
			{
				/// <summary>
				/// One cached maker per "ip_table" key, so a record-level maker keeps its cached
				/// table across uploads.
				/// </summary>
				protected Dictionary<string, IDeltaMaker> _DeltaMakers;

				protected DeltaMakerFactory()
				{
					_DeltaMakers = new Dictionary<string, IDeltaMaker>();
				}

				/// <summary>
				/// Can be called by outside sources to get the appropriate delta maker.
				/// </summary>
				public IDeltaMaker GetDeltaMaker(string ip, T_CimData currentTable)
				{
					// Creates the maker on first request for the key and returns the same object
					// on every later request.
					string key = MakeKey(ip, currentTable);

					if (!_DeltaMakers.ContainsKey(key))
					{
						_DeltaMakers.Add(key, MakeDeltaMaker(ip, currentTable));
					}

					return _DeltaMakers[key];
				}

				/// <summary>
				/// Determints which delta maker is required based on the kind of table being filtered
				/// </summary>
				protected abstract IDeltaMaker MakeDeltaMaker(string ip, T_CimData table);

				/// <summary>
				/// Same key shape as the outer MakeKey, so a factory cache entry matches a
				/// _SentHashes entry.
				/// </summary>
				protected virtual string MakeKey(string ip, T_CimData table)
				{
					return ip + "_" + table.cimTableName;
				}
			}
			#endregion

			#region ** internal class : DeltaMakerFactoryOne **

			/// <summary>
			/// A simple factory that issues multiple levels of diffs.
			/// </summary>
			private class DeltaMakerFactoryOne : DeltaMakerFactory
			{
				/// <summary>
				/// Names of tables that get RecordLevelDeltaFilter; Contains compares exactly, so
				/// case must match.
				/// </summary>
				private StringCollection _RecLevelTableNames;

				/// <param name="TableNamesForRecordDelta">The table names that should be issued record-level diffs.</param>
				public DeltaMakerFactoryOne(params string[] TableNamesForRecordDelta)
				{
					_RecLevelTableNames = new StringCollection();
					_RecLevelTableNames.AddRange(TableNamesForRecordDelta);
				}

				/// <summary>
				/// Chooses the record-level filter for listed tables and the pass-through filter
				/// for the rest.
				/// </summary>
				protected override IDeltaMaker MakeDeltaMaker(string ip, T_CimData table)
				{
					IDeltaMaker delta = null;

					if (_RecLevelTableNames.Contains(table.cimTableName))
					{
						delta = new RecordLevelDeltaFilter();
					}
					else
					{
						delta = new DeltaFilterSimple();
					}

					return delta;
				}
			}
			#endregion

			#region ** internal class : DeltaFilterSimple **
			/// <summary>
			/// Simple filter that passes the table through unchanged.
			/// </summary>
			private class DeltaFilterSimple : IDeltaMaker
			{
				/// <summary>
				/// Returns the same table object, so the caller's slot and hash stay as they were.
				/// </summary>
				public T_CimData MakeDeltaTable(string ip, T_CimData currentTable)
				{
					return currentTable;
				}
			}

			#endregion

			#region ** internal class : RecordLevelDeltaFilter **
			/// <summary>
			/// A filter that keeps record of the previous submissions to see if the submission should go up or not
			/// 
			/// Working like this
			/// 
			/// Step 1:
			/// 
			/// Agent 1 submits a report, that report is saved. In this case a new report is saved, but nothing is
			/// over-ridden or updated on the server. All the records are saved on the old cache
			/// 
			/// Step 2:
			/// 
			/// Agent 1 submits its delta, new records are found so the record is saved on the old cache
			/// On top of that, deleted records are saved in the deleted record id list
			/// 
			/// Step 3:
			/// 
			/// Agent 1 submits immediately again, With the same records, no differences have been found
			/// This report is blocked from going up. Except if the server is demanding a report resynchronization
			/// 
			/// Step 4:
			/// Agent 2, Says that it has the same content for exchange quarantine table. Agent 2 Does not have a sent
			/// hash. Agent 2 sends a report to its clean baseline and then does a delta, If new records are found and 
			/// saved with its appliance ID, but old records, saved with Agent 1 are removed 
			/// </summary>
			/// <remarks>
			/// This class assumes that the first submission from Agent 1 is accepted by the server, and Agent 2 always
			/// submits a full report to the server. If Agent 2 submited deltas, Agent 1's records will remain forever
			/// not realizing that its been deleted since its last sync on the agent
			/// </remarks>
			private class RecordLevelDeltaFilter : IDeltaMaker
			{
				/// <summary>
				/// Each cached maker holds its own cache, keyed by IP and table, with a lock that
				/// serializes calls on one maker.
				/// </summary>
				private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RecordLevelDeltaFilter)));

				private object cachedCimTableLock = new object();
				private Dictionary<string, T_CimData> cachedCimTables = new Dictionary<string, T_CimData>();

				/// <summary>
				/// Row identity is the record's content hash, compared by linear scan; a table with
				/// no records contains nothing.
				/// </summary>
				private static bool TableContainsRow(T_CimData table, T_CimRecord row)
				{
					if (table.cimRecords != null)
						foreach (T_CimRecord record in table.cimRecords)
							if (record.contentHash.Equals(row.contentHash))
								return true;

					return false;
				}

				private string MakeKeyForRecordLevelDataFilter(string ip, T_CimData table)
				{
					return ip + "_" + table.cimTableName;
				}

				/// <summary>
				/// First call for a key stores a copy and returns the full table. Later calls
				/// return only records new since the cache, with deleted record IDs, and update the
				/// cache. For example, cache {A,B} and current {B,C} give new [C], deleted [A's
				/// recordid], and cache {B,C}.
				/// </summary>
				public T_CimData MakeDeltaTable(string ip, T_CimData currentTable)
				{
					if (logger.IsInfoEnabled)
					{
						logger.Info("MakeDeltaTable - begin");
					}

					try
					{
						lock (cachedCimTableLock)
						{
							string key = MakeKeyForRecordLevelDataFilter(ip, currentTable);

							// The cache holds a copy, so later changes to the submitted table do
							// not alter the baseline.
							if (cachedCimTables.ContainsKey(key))
							{
								List<T_CimRecord> newRecords = new List<T_CimRecord>();
								List<string> deletedIDs = new List<string>();
								T_CimData newData = new T_CimData();
								T_CimData oldData = cachedCimTables[key];

								// Create a list of new records
								if (currentTable.cimRecords != null)
									foreach (T_CimRecord record in currentTable.cimRecords)
									{
										// New rows are added to the cached table as soon as they
										// are found, so the deletion pass below treats them as
										// present.
										if (!TableContainsRow(oldData, record))
										{
											newRecords.Add(record);
											CimHelper.AddCimRecord(oldData, record);
										}
									}

								// Create a list of deleted records
								if (oldData.cimRecords != null)
									foreach (T_CimRecord record in oldData.cimRecords)
									{
										// A cached row whose hash is absent from the current table
										// counts as deleted, and is removed from the cache by
										// recordid.
										if (!TableContainsRow(currentTable, record))
										{
											deletedIDs.Add(record.recordid);
											CimHelper.RemoveCimRecord(oldData, record.recordid);
										}
									}

								// Now create the new table
								newData = CimHelper.CreateCimDataTable(newRecords.ToArray(), currentTable.cimTableName, currentTable.cimFieldNames);
								// The delta table carries the deleted record IDs and the delta
								// flag, which MakeDeltas then leaves alone.
								newData.deletedRecordIDs = deletedIDs.ToArray();
								newData.delta = true;
								// The hash comes from the updated cache table, and MakeDeltas
								// stores it as the sent hash for this key.
								newData.contentHash = oldData.contentHash;

								if (logger.IsDebugEnabled)
								{
									logger.Debug("MadeDeltaTable(...) returning:");
								}

								return newData;
							}
							else
							{
								// Caching a copy keeps the baseline independent of the table
								// object about to be submitted.
								cachedCimTables.Add(key, CimHelper.CopyCimData(currentTable));

								if (logger.IsDebugEnabled)
								{
									logger.Debug("MadeDeltaTable(...) returning:");
								}
								// The first table seen for a key always goes up unchanged and in
								// full.
								return currentTable;
							}
						}
					}
					finally
					{
						if (logger.IsInfoEnabled)
						{
							logger.Info("MakeDeltaTable - end");
						}
					}
				}

				#region ** internal class : Test **
                
				/// <summary>
				/// Console harness that drives one RecordLevelDeltaFilter through a first upload,
				/// an identical repeat and a removal, printing the resulting content hashes.
				/// </summary>
				private class Test
				{
					public static readonly string[] FIELDS = { "FileGUID", "FileName", "FileSize", "VirusName", "ActionStatus", "SenderOrAuthor", "RecipientAddresses", "EmailSubject", "MessageDate", "QuarantinedReason" };
					public static readonly string[] keyColumns = { "FileGUID", "FileName", "FileSize", "VirusName", "ActionStatus", "SenderOrAuthor", "RecipientAddresses", "EmailSubject", "MessageDate", "QuarantinedReason" };

					/// <summary>
					/// Builds a one-row QuarantinedExchangeItems table with the same fields as key
					/// columns, then calls MakeDeltaTable three times for the same IP.
					/// </summary>
					static void Main(string[] args)
					{
						// Create quarantine record
						List<T_CimData> _list = new List<T_CimData>();
						List<Dictionary<string, string>> _recordset = new List<Dictionary<string, string>>();

						#region Create a row
						Dictionary<string, string> row = new Dictionary<string, string>();

						CimHelper.AddDataValue(row, "FileGUID", "1");
						CimHelper.AddDataValue(row, "FileName", "2");
						CimHelper.AddDataValue(row, "FileSize", "3");
						CimHelper.AddDataValue(row, "VirusName", "4");
						CimHelper.AddDataValue(row, "ActionStatus", "5");
						CimHelper.AddDataValue(row, "SenderOrAuthor", "6");
						CimHelper.AddDataValue(row, "RecipientAddresses", "7");
						CimHelper.AddDataValue(row, "EmailSubject", "8");
						CimHelper.AddDataValue(row, "MessageDate", "9");
						CimHelper.AddDataValue(row, "QuarantinedReason", "10");

						_recordset.Add(row);
						#endregion

						CimHelper.AddCimDataTable(_list, "QuarantinedExchangeItems", FIELDS, keyColumns, _recordset.ToArray());
						T_AssetData data = CimHelper.CreateLocalAssetData(_list.ToArray(), null);

						T_CimData origTable = _list[0];

						Console.WriteLine("Original Table: {0}", origTable.contentHash);
						Console.WriteLine();
						Console.WriteLine();

						RecordLevelDeltaFilter now = new RecordLevelDeltaFilter();
						// First call for this key: the full table comes back and a copy is cached.
						T_CimData diffTable = now.MakeDeltaTable("127.0.0.1", origTable);

						Console.WriteLine("Table Diff 1: {0}", diffTable.contentHash);
						Console.WriteLine();
						Console.WriteLine();

						// Identical content: the returned delta carries no new or deleted records.
						T_CimData diffTable2 = now.MakeDeltaTable("127.0.0.1", origTable);

						Console.WriteLine("Table Diff 2: {0}", diffTable2.contentHash);
						Console.WriteLine();
						Console.WriteLine();

						CimHelper.RemoveCimRecord(origTable, "7fc");

						// After a record is removed from the source table, this call reports it in
						// deletedRecordIDs if the id matched a cached row.
						T_CimData delitems = now.MakeDeltaTable("127.0.0.1", origTable);

						Console.WriteLine("Table Diff 3: {0}", delitems.contentHash);
						Console.WriteLine();
						Console.WriteLine();

						Console.WriteLine("Done");
						Console.ReadLine();
					}
				}


				#endregion
			}
			#endregion

			#region ** private interface : IDeltaMaker **
			/// <summary>
			/// Defines the behavior for a delta maker
			/// </summary>
			private interface IDeltaMaker
			{
				/// <summary>
				/// Takes an IP and the current table and returns the table to submit in its place,
				/// either the same object or a new delta table.
				/// </summary>
				T_CimData MakeDeltaTable(string ip, T_CimData currentTable);
			}
			#endregion
			#endregion
		}

		#endregion
	}
	
}
