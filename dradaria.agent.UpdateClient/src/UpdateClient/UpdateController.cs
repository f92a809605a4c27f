/*
 * Keeps the Windows Agent Service running and applies update packages dropped into a shared
 * folder. start builds a one-minute timer whose callback restarts the agent service when it is
 * found stopped. It also builds a file watcher on the shared folder whose Changed events run the
 * shared Worker's update. Both handlers lock the same static Worker, so a restart check and an
 * update never run at the same time. stop turns both sources of events off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using log4net;
using System.Threading;
using System.Timers;

namespace dradaria.agent.UpdateClient
{
	public class UpdateController
	{
        //define variable for service logging
		private static readonly ILog Logger = LogManager.GetLogger(typeof(UpdateController));

		/// <summary>
		/// Status seen on an earlier check. A stop warning goes to the event log only when this
		/// holds Running, and the callback replaces it only while it holds Running or Stopped.
		/// </summary>
		private ServiceControllerStatus lastServiceStatus = ServiceControllerStatus.Paused;

		public static readonly string AGENT_SHUTDOWN_MUTEX_NAME = @"Global\BranovikAgentShutdownMutex";

		private FileSystemWatcher updateWatcher;
		private System.Timers.Timer monitorTimer;

		/// <summary>
		/// Static, so every controller shares one Worker, built with null settings. It is also the
		/// lock object that keeps timer restarts and file-driven updates from overlapping.
		/// </summary>
		private static Worker worker = new Worker(null);

		public void start()
		{
			if (Logger.IsInfoEnabled) Logger.Info("Starting Windows Agent Maintenance service...");
			try
			{
				// AutoReset with a 60000 ms interval makes the callback fire once a minute; the
				// callback itself turns the timer off while it works.
				monitorTimer = new System.Timers.Timer();
				monitorTimer.AutoReset = true;
				monitorTimer.Enabled = true;
				monitorTimer.Interval = 60000;
				monitorTimer.Elapsed += new System.Timers.ElapsedEventHandler(MonitorTimerCallback);

				// First, we find the shared folder in the registry.
				// If found, add the watch on it
                string sharedFolder = null;
                Microsoft.Win32.RegistryKey nableregKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Branovik Technologies\\Windows Agent");
                if (nableregKey != null)
                {
                    sharedFolder = (string)nableregKey.GetValue(Keys.REGISTRY_KEY_SHARED);
                }
                // Used when the registry key or its Shared value is absent, e.g. a base directory
                // of C:\Svc gives C:\Svc\Shared. Worker.update repeats this lookup, so both use
                // the same folder.
                if (sharedFolder == null)
                {
                    sharedFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shared");
                }

                DirectoryInfo dirInfo = new DirectoryInfo(sharedFolder);
                // The folder is created first because FileSystemWatcher throws for a directory
                // that does not exist.
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }

				updateWatcher = new FileSystemWatcher(sharedFolder);
				// Only Changed events are hooked, so creating, renaming or deleting a file does
				// not by itself start an update.
				updateWatcher.Changed += new FileSystemEventHandler(UpdateEventHandler);
				updateWatcher.EnableRaisingEvents = true;

				if (Logger.IsInfoEnabled) Logger.Info("Successfully added watch to: "+ sharedFolder);
			}
			catch (Exception e)
			{
				// A failure here is only logged. Whatever was set up before it stays in place,
				// e.g. the timer keeps running without a watcher.
				if (Logger.IsErrorEnabled) Logger.Error("*** An exception was caught when starting Windows Agent Maintenance service ***");
				if (Logger.IsErrorEnabled) Logger.Error(e, e);
			}
		}

		/// <summary>
		/// Gives a stopped agent time to finish exiting before a restart. It waits 30 s if the
		/// shutdown mutex still exists and another 30 s if any process named agent is listed, so it
		/// blocks for 0, 30 or 60 seconds.
		/// </summary>
		private void EnsureAgentStopped()
		{
			if (Logger.IsDebugEnabled) Logger.Debug("EnsureAgentStopped");

			try
			{
				// OpenExisting throws when no mutex of that name exists, so that case ends in the
				// catch below and is logged at debug level only.
				System.Threading.Mutex mutex = System.Threading.Mutex.OpenExisting(AGENT_SHUTDOWN_MUTEX_NAME);
				if (mutex != null)
				{
					if (Logger.IsDebugEnabled) Logger.Debug("OpenMutex: existing mutext found: waiting 30 secs");
					// The handle is closed before sleeping, so this process does not hold the
					// named mutex open while it waits.
					mutex.Close();
					// Wait for 30 seconds for agent to release the mutext
					System.Threading.Thread.Sleep(30000);
				}
				else 
				{
					if (Logger.IsDebugEnabled) Logger.Debug("OpenMutex: no existing mutext");
				}
			}
			catch (Exception e)
			{
				if (Logger.IsDebugEnabled) Logger.Debug("OpenMutex exception: " + e.Message);
			}


			Process[] processes = Process.GetProcessesByName("agent");
			if ((processes != null) && (processes.Length > 0))
			{
				if (Logger.IsWarnEnabled) Logger.Warn("Agent process found: waiting 30 secs");
				System.Threading.Thread.Sleep(30000);
			}
			else 
			{
				if (Logger.IsDebugEnabled) Logger.Debug("no agents found");
			}
		}

		/// <summary>
		/// Disabling the timer first and re-enabling it in finally keeps callbacks from piling up
		/// while EnsureAgentStopped sleeps for up to 60 seconds.
		/// </summary>
		private void MonitorTimerCallback(object sender, ElapsedEventArgs e)
		{
			try
			{
				monitorTimer.Enabled = false;

					string nosProcessName = "Windows Agent Service";
					string eventLogName = "Windows Agent Maintenance service";

					try
					{
                        // Holding the Worker lock means no restart is attempted while an update is
                        // stopping services and copying files.
                        lock(worker)
                        {
                            ServiceController nosService = new ServiceController(nosProcessName);

                            if (nosService.Status == ServiceControllerStatus.Stopped)
                            {
                                EnsureAgentStopped();

                                // The event source is registered under the Application log on
                                // first use, before any entry is written with it.
                                if (!EventLog.SourceExists(eventLogName))
                                {
                                    EventLog.CreateEventSource(eventLogName, "Application");
                                }

                                if (lastServiceStatus == ServiceControllerStatus.Running)
                                {
                                    EventLog.WriteEntry(eventLogName, nosProcessName + " has been stopped.", EventLogEntryType.Warning);
                                }

                                // Update status if changed to status
                                if (lastServiceStatus == ServiceControllerStatus.Running || lastServiceStatus == ServiceControllerStatus.Stopped)
                                {
                                    lastServiceStatus = nosService.Status;
                                }

                                // Start only sends the start request; the status is not awaited
                                // before success is logged.
                                nosService.Start();

                                EventLog.WriteEntry(eventLogName, nosProcessName + " has been started.", EventLogEntryType.Information);
                                if (Logger.IsInfoEnabled) Logger.Info(nosProcessName + " has been started.");
                            }
                        }
					}
					catch (Exception x)
					{
						if (Logger.IsErrorEnabled) Logger.Error(x.Message);
					}
			}
			catch (Exception ex)
			{
				if (Logger.IsErrorEnabled) Logger.Error("UpdateController.MonitorTimerCallback() Error.", ex);
			}
			finally
			{
				monitorTimer.Enabled = true;
			}
		}

		protected void UpdateEventHandler(object sender, FileSystemEventArgs e)
		{
			try
			{
				if (Logger.IsInfoEnabled) Logger.Info("Update event detected - type: " + e.ChangeType);
				// Each change event triggers a full scan of the shared folder, so later events for
				// the same file may find nothing left to process.
				if (e.ChangeType == WatcherChangeTypes.Changed)
				{
					// the file has changed
					lock (worker)
					{
                        worker.update();
                    }
				}
			}
			catch (Exception x)
			{
				if (Logger.IsErrorEnabled) Logger.Error(x, x);
			}
		}

		/// <summary>
		/// Only disables the timer and watcher. If start failed before creating one of them, the
		/// resulting null reference is caught and logged.
		/// </summary>
		public void stop()
		{
			try
			{
				monitorTimer.Enabled = false;
				updateWatcher.EnableRaisingEvents = false;
			}
			catch (Exception e)
			{
				if (Logger.IsErrorEnabled) Logger.Error(e, e);
			}
		}

	}
}
