using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using dradaria.agent.AVDefender.AVDefenderEventServer;
using dradaria.agent.AVDefenderUtil;
using dradaria.agent.AVDefenderUtil.ServerWorkResults;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.AVDefenderMaintenance
{
	/// <summary>
	/// Agent side of the AV Defender bridge. Keeps the bridge program running and asks it over
	/// IPC, every check interval, for the events the AV events service submits; when any are
	/// waiting it raises NewEventItemAvailable, on which the task handler runs that service at once.
	/// It also hands the server's AV Defender profile and update server to AVDefenderConfig and,
	/// while started for the installed product, on to the bridge; ones that came before the start
	/// are handed on once it starts.
	/// </summary>
	public class AVDefenderTasksManager
	{
		private const string BridgeUrl = "ipc://AVDefenderBridge/dradaria.agent.AVDefender.AVDefenderEventServer.AvDefenderEventsPoster";
		private const string BridgeProgram = "AVDefenderBridge.exe";
		private const string ClientChannelName = "AVDefenderBridgeClient";
		private const int CheckIntervalMilliseconds = 60000;
		private const int BridgeStartTimeoutMilliseconds = 30000;

		/// <summary>
		/// The event stores the AV events service submits.
		/// </summary>
		private static readonly string[] EventTypes = { "MALWARE_EVENTS", "QUARANTINE_EVENTS", "BEHAVIOUR_SCAN", "ALL_FREYA_EVENTS", "SCAN_LOG", "ANTIPHISHING_EVENTS" };

		private static readonly AVDefenderTasksManager instance = new AVDefenderTasksManager();

		private readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(AVDefenderTasksManager)));
		private readonly object newEventItemLock = new object();
		private bool newEventItemAvailable;
		private IAvDefenderEvents bridge;
		private bool managed;
		/// <summary>
		/// The thread running Start; the bridge is started and given configs only while it runs.
		/// </summary>
		private Thread runner;
		/// <summary>
		/// The last profile and update server configs that came while no tasks manager ran.
		/// </summary>
		private T_Config[] waitingProfile;
		private T_Config[] waitingUpdateServer;

		private AVDefenderTasksManager()
		{
			// The AV1 timestamp of every check-config reply asks for a new events scan.
			AgentConfigManager.RegisterConfigItem("AV1Timestamp", delegate { NewEventItemAvailable = true; });
		}

		public static AVDefenderTasksManager Instance
		{
			get { return instance; }
		}

		public bool NewEventItemAvailable
		{
			get { lock (newEventItemLock) { return newEventItemAvailable; } }
			set { lock (newEventItemLock) { newEventItemAvailable = value; } }
		}

		/// <summary>
		/// Runs the checks on the calling thread until the thread is aborted.
		/// </summary>
		/// <param name="managed">the bridge is started for the managed product, else for the unmanaged one</param>
		public void Start(bool managed)
		{
			if (logger.IsInfoEnabled) logger.InfoFormat("AV Defender tasks manager started. Managed: {0}", managed);
			this.managed = managed;
			runner = Thread.CurrentThread;
			while (true)
			{
				try
				{
					HandOnWaitingConfigs();
					CheckForEvents();
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception ex)
				{
					if (logger.IsErrorEnabled) logger.ErrorFormat(" *** ERROR *** AV Defender events check failed. Error: {0}", ex.Message);
				}
				Thread.Sleep(CheckIntervalMilliseconds);
			}
		}

		/// <summary>
		/// Stores the AV Defender profile (keys Profile, ProfileName, DefaultProfileSettings; the
		/// profile's first value is the policy) and the scan schedule in AVDefenderConfig, then has
		/// the bridge apply the profile as policy once the tasks manager runs.
		/// </summary>
		public void ApplyProfile(T_Config[] configData)
		{
			AVDefenderConfig config = AVDefenderConfig.Instance;
			config.TConfigProfile = Find(configData, "Profile") ?? config.TConfigProfile;
			config.TConfigProfileName = Find(configData, "ProfileName") ?? config.TConfigProfileName;
			config.TConfigDefalutProfileSettings = Find(configData, "DefaultProfileSettings") ?? config.TConfigDefalutProfileSettings;
			config.ScheduleType = Value(configData, "ScheduleType") ?? config.ScheduleType;
			config.ScheduleWeekDays = Value(configData, "ScheduleWeekDays") ?? config.ScheduleWeekDays;
			config.StartTime = Value(configData, "StartTime") ?? config.StartTime;
			config.EndTimeDurationHours = int.Parse(Value(configData, "EndTimeDurationHours") ?? config.EndTimeDurationHours.ToString());
			config.IsProfileApplied = false;
			config.Save();
			if (KeptForStart(ref waitingProfile, configData, "profile"))
			{
				return;
			}
			if (config.TConfigProfile == null || config.TConfigProfileName == null || !config.EnableProfileApply)
			{
				if (logger.IsInfoEnabled) logger.Info("AV Defender profile is not applied: no profile and name, or profile apply is off.");
				return;
			}

			string name = config.TConfigProfileName.values[0];
			AVDefenderRequestWorkItem workItem = NewWorkItem("POLICY_STATUS");
			workItem.PolicyName = name;
			workItem.PolicyFullNameFileLocation = Path.Combine(AVDefenderIOUtil.Instance.AVDefenderPoliciesDirectory(), name + ".json");
			workItem.PolicyTimeOut = config.UpdatePolicyTimeOut;
			File.WriteAllText(workItem.PolicyFullNameFileLocation, config.TConfigProfile.values[0]);
			Check(ConnectToBridge().AddPolicy(workItem), "apply profile " + name);
			config.IsProfileApplied = true;
			config.LastProfileAppliedTime = DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// Stores the update server settings (keys UpdateServer, AllowExternalUpdateServer,
		/// ProxyServer, ProxyPort, ProxyUser, ProxyPassword) in AVDefenderConfig and hands a given
		/// update server to the bridge as the engine's server address once the tasks manager runs.
		/// </summary>
		public void ApplyUpdateServer(T_Config[] configData)
		{
			AVDefenderConfig config = AVDefenderConfig.Instance;
			config.ExternalUpdateServerLocation = Value(configData, "UpdateServer") ?? config.ExternalUpdateServerLocation;
			config.AllowExternalUpdateServer = bool.Parse(Value(configData, "AllowExternalUpdateServer") ?? config.AllowExternalUpdateServer.ToString());
			config.ProxyServer = Value(configData, "ProxyServer") ?? config.ProxyServer;
			config.ProxyPort = int.Parse(Value(configData, "ProxyPort") ?? config.ProxyPort.ToString());
			config.ProxyUser = Value(configData, "ProxyUser") ?? config.ProxyUser;
			config.ProxyPassword = Value(configData, "ProxyPassword") ?? config.ProxyPassword;
			config.Save();
			if (KeptForStart(ref waitingUpdateServer, configData, "update server"))
			{
				return;
			}
			if (Value(configData, "UpdateServer") != null)
			{
				AVDefenderRequestWorkItem workItem = NewWorkItem("SET_SERVER_ADDRESS");
				workItem.JsonString = config.ExternalUpdateServerLocation;
				Check(ConnectToBridge().SetServerAddress(workItem), "set update server " + workItem.JsonString);
			}
		}

		/// <summary>
		/// True while no tasks manager runs: the config then waits for Start to hand it on.
		/// </summary>
		private bool KeptForStart(ref T_Config[] waiting, T_Config[] configData, string what)
		{
			Thread started = runner;
			bool keep = started == null || !started.IsAlive;
			waiting = keep ? configData : null;
			if (keep && logger.IsInfoEnabled) logger.InfoFormat("AV Defender {0} stored; the bridge gets it once the tasks manager starts for the installed product.", what);
			return keep;
		}

		/// <summary>
		/// Hands the profile and update server that came before the start to the bridge.
		/// </summary>
		private void HandOnWaitingConfigs()
		{
			T_Config[] profile = Interlocked.Exchange(ref waitingProfile, null);
			if (profile != null) ApplyProfile(profile);
			T_Config[] updateServer = Interlocked.Exchange(ref waitingUpdateServer, null);
			if (updateServer != null) ApplyUpdateServer(updateServer);
		}

		private void Check(ServerWorkResult result, string what)
		{
			if (!result.ServerWorkRequestSucceeded)
			{
				throw new RemotingException("AV Defender bridge failed to " + what + ": " + result.WorkResultError);
			}
			if (logger.IsInfoEnabled) logger.InfoFormat("AV Defender bridge did {0}.", what);
		}

		private static T_Config Find(T_Config[] configData, string key)
		{
			return Array.Find(configData, item => item != null && string.Equals(item.key1, key, StringComparison.OrdinalIgnoreCase) && item.values != null && item.values.Length > 0);
		}

		private static string Value(T_Config[] configData, string key)
		{
			T_Config item = Find(configData, key);
			return item == null ? null : item.values[0];
		}

		private void CheckForEvents()
		{
			IAvDefenderEvents events = ConnectToBridge();
			foreach (string type in EventTypes)
			{
				ServerWorkResult result = events.GetEventItems(NewWorkItem(type));
				if (result.ServerWorkRequestSucceeded && result.AvDefenderEvents != null && result.AvDefenderEvents.Count > 0)
				{
					if (logger.IsInfoEnabled) logger.InfoFormat("AV Defender has {0} {1} waiting for submission.", result.AvDefenderEvents.Count, type);
					NewEventItemAvailable = true;
				}
			}
		}

		/// <summary>
		/// The bridge's remote object, whether or not the bridge runs; its calls then fail.
		/// </summary>
		public IAvDefenderEvents Bridge
		{
			get
			{
				lock (newEventItemLock)
				{
					if (bridge == null)
					{
						if (ChannelServices.GetChannel(ClientChannelName) == null)
						{
							ChannelServices.RegisterChannel(new IpcClientChannel(ClientChannelName, new BinaryClientFormatterSinkProvider()), false);
						}
						bridge = (IAvDefenderEvents)Activator.GetObject(typeof(IAvDefenderEvents), BridgeUrl);
					}
					return bridge;
				}
			}
		}

		/// <summary>
		/// The bridge's remote object; a bridge that does not answer is started and waited for.
		/// </summary>
		private IAvDefenderEvents ConnectToBridge()
		{
			if (BridgeAnswers())
			{
				return Bridge;
			}

			string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BridgeProgram);
			if (logger.IsWarnEnabled) logger.WarnFormat("AV Defender bridge does not answer. Starting {0}", program);
			Process.Start(new ProcessStartInfo(program, managed ? "Agent Managed" : "Agent Unmanaged") { UseShellExecute = false });

			Stopwatch waited = Stopwatch.StartNew();
			while (waited.ElapsedMilliseconds < BridgeStartTimeoutMilliseconds)
			{
				Thread.Sleep(1000);
				if (BridgeAnswers())
				{
					return Bridge;
				}
			}
			throw new RemotingException("AV Defender bridge did not start within " + BridgeStartTimeoutMilliseconds + " ms.");
		}

		private bool BridgeAnswers()
		{
			try
			{
				return Bridge.GetLastUpdateStatus(NewWorkItem("LAST_UPDATE_STATUS")).ServerWorkRequestSucceeded;
			}
			catch (Exception ex)
			{
				if (logger.IsDebugEnabled) logger.DebugFormat("AV Defender bridge did not answer: {0}", ex.Message);
			}
			return false;
		}

		/// <summary>
		/// A request of the given type carrying the bridge's communication key.
		/// </summary>
		public static AVDefenderRequestWorkItem NewWorkItem(string type)
		{
			AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
			workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
			workItem.Type = type;
			return workItem;
		}
	}
}
