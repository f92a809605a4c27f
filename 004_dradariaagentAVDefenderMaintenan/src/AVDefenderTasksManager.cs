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
using log4net;

namespace dradaria.agent.AVDefenderMaintenance
{
	/// <summary>
	/// Agent side of the AV Defender bridge. Keeps the bridge program running and asks it over
	/// IPC, every check interval, for the events the AV events service submits; when any are
	/// waiting it raises NewEventItemAvailable, on which the task handler runs that service at once.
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

		private AVDefenderTasksManager()
		{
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
			while (true)
			{
				try
				{
					CheckForEvents(managed);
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

		private void CheckForEvents(bool managed)
		{
			IAvDefenderEvents events = ConnectToBridge(managed);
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
		/// The bridge's remote object; a bridge that does not answer is started and waited for.
		/// </summary>
		private IAvDefenderEvents ConnectToBridge(bool managed)
		{
			if (bridge == null)
			{
				if (ChannelServices.GetChannel(ClientChannelName) == null)
				{
					ChannelServices.RegisterChannel(new IpcClientChannel(ClientChannelName, new BinaryClientFormatterSinkProvider()), false);
				}
				bridge = (IAvDefenderEvents)Activator.GetObject(typeof(IAvDefenderEvents), BridgeUrl);
			}
			if (BridgeAnswers())
			{
				return bridge;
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
					return bridge;
				}
			}
			throw new RemotingException("AV Defender bridge did not start within " + BridgeStartTimeoutMilliseconds + " ms.");
		}

		private bool BridgeAnswers()
		{
			try
			{
				return bridge.GetLastUpdateStatus(NewWorkItem("LAST_UPDATE_STATUS")).ServerWorkRequestSucceeded;
			}
			catch (Exception ex)
			{
				if (logger.IsDebugEnabled) logger.DebugFormat("AV Defender bridge did not answer: {0}", ex.Message);
			}
			return false;
		}

		private static AVDefenderRequestWorkItem NewWorkItem(string type)
		{
			AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
			workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
			workItem.Type = type;
			return workItem;
		}
	}
}
