/*
 * Applies update packages found as .xml files in the shared folder. update reads each one as a
 * SOAP-serialized hashtable and wraps it in UpdateInfo. For a valid package it stops the listed
 * services, waits 50 seconds, copies the listed files from source to destination, then starts the
 * services again. UpdateModuleDlls retries locked files, while StopService and StartService check
 * service status in one-second steps. UpdateController calls update under a lock on the shared
 * instance, so packages are applied one at a time.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;

namespace dradaria.agent.UpdateClient
{
	public class Worker
	{
		private bool m_inProgress;
		private Hashtable agentSettings;

		//define variable for service logging
		private static readonly ILog Logger = LogManager.GetLogger(typeof(Worker));

		public Worker(Hashtable pAgentSettings)
		{
			agentSettings = pAgentSettings;
		}

		private bool InProgress
		{
			get { return m_inProgress; }
			set { m_inProgress = value; }
		}

		public void update()
		{
			if (Logger.IsDebugEnabled) Logger.Debug("Worker.update() : Begin");

			// First, we find the shared folder in the registry.
            string sharedFolder = null;
            // Same lookup as UpdateController.start, so the folder scanned here matches the folder
            // being watched.
            RegistryKey nableregKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Branovik Technologies\\Windows Agent");
            if (nableregKey != null)
            {
                sharedFolder = (string)nableregKey.GetValue(Keys.REGISTRY_KEY_SHARED);
            }

            if (sharedFolder == null)
            {
                sharedFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shared");
            }

            DirectoryInfo dirInfo = new DirectoryInfo(sharedFolder);
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }

			// find all xml files with update info in it
			FileInfo[] files = dirInfo.GetFiles();
			if (files != null && files.Length > 0)
			{
				foreach (FileInfo fileInfo in files)
				{
					// The comparison ignores case, so .XML and .Xml files are processed too; every
					// other file is left in place.
					if (string.Compare(fileInfo.Extension,".xml", true) != 0)
					{
						continue;
					}

					try
					{
						FileStream fs = new FileStream(fileInfo.FullName, FileMode.Open);
						using (fs)
						{
							SoapFormatter deserializer = new SoapFormatter();
							Hashtable info = (Hashtable) deserializer.Deserialize(fs);

							UpdateInfo updateInfo = new UpdateInfo(info, fileInfo.FullName);
							// continue still passes through the finally block, so an invalid
							// package file is deleted just like a processed one.
							if (!updateInfo.Validate())
							{
								continue;
							}

							StopService(updateInfo.RestartServiceArray);
							// 50000 ms gives the stopped services about 50 seconds to exit before
							// their files are overwritten.
							System.Threading.Thread.Sleep(50000);
							UpdateModuleDlls(updateInfo);

							StartService(updateInfo.RestartServiceArray);
						}
					}
					catch (Exception e)
					{
						if (Logger.IsErrorEnabled) Logger.Error(e);
					}
					finally
					{
						// The package file is deleted whatever the outcome, so a failing package
						// is not tried again on a later change event.
						fileInfo.Delete();
					}
				}
			}

			if (Logger.IsDebugEnabled) Logger.Debug("Worker.update() : End");
		}

		public static void UpdateModuleDlls(UpdateInfo info)
		{
			if (Logger.IsDebugEnabled) Logger.Debug("Worker.UpdateModuleDlls() : Begin");
			int sleepcount = 0;
			// Each IOException waits 30 s and is retried while the count is below 180, up to 180 ×
			// 30 s = 5400 s (90 minutes), before the error is rethrown and the file is skipped.
			int sleepmax = 180;

			foreach(String fileName in info.FileArray)
			{
				try
				{
					if (Logger.IsInfoEnabled) Logger.Info("Preparing to update file: "+ fileName);
					String sourceFileName = Path.Combine(info.SourceDirectory, fileName);
					String destFileName = Path.Combine(info.DestDirectory, fileName);

					FileInfo sourceFile = new FileInfo(sourceFileName);

					while (true)
					{
						try
						{
							// The destination is overwritten. Only IOException is retried: a
							// missing source, a FileNotFoundException, waits and retries, while an
							// UnauthorizedAccessException fails the file at once.
							sourceFile.CopyTo(destFileName, true);
							break;
						}
						catch (IOException e)
						{
							if (sleepcount < sleepmax)
							{
								sleepcount++;

								System.Threading.Thread.Sleep(30000);
							}
							else
							{
								throw e;
							}
						}
					}

					// The source file is removed only after its copy succeeded, so applied files
					// disappear from the source folder.
					sleepcount = 0;
					while (true)
					{
						try
						{
							sourceFile.Delete();
							break;
						}
						catch (IOException e)
						{
							if (sleepcount < sleepmax)
							{
								sleepcount++;

								System.Threading.Thread.Sleep(30000);
							}
							else
							{
								throw e;
							}
						}
					}

					if (Logger.IsInfoEnabled) Logger.Info(string.Format("File {0} has been updated.",fileName));
				}
				catch (Exception e)
				{
					// A failure on one file is logged, and the loop moves on to the next file.
					if (Logger.IsErrorEnabled) Logger.Error("Failed to update file: "+ fileName, e);
				}
			}

			if (Logger.IsDebugEnabled) Logger.Debug("Worker.UpdateModuleDlls() : End");
		}

		/// <summary>
		/// Skips services already Stopped or StopPending. After Stop it waits 1 s, then checks
		/// Status once a second for up to 120 seconds while it reads StopPending. A failure on one
		/// service is logged, and the rest of the list still runs.
		/// </summary>
		public static void StopService(String[] serviceList)
		{
			if (Logger.IsDebugEnabled) Logger.Debug("Worker.StopService() : Begin");
			if (serviceList == null)
			{
				return;
			}

			foreach (String serviceName in serviceList)
			{
				try
				{
					//stop service
					ServiceController servCtrl = new ServiceController(serviceName);
					if (Logger.IsDebugEnabled) Logger.DebugFormat("The service {0} status is {1}.", serviceName, servCtrl.Status);
					if (servCtrl.Status != ServiceControllerStatus.Stopped && servCtrl.Status != ServiceControllerStatus.StopPending)
					{
						if (Logger.IsInfoEnabled) Logger.Info("Preparing to stop service: "+ serviceName);
						servCtrl.Stop();

						// wait for up to 120 seconds
						System.Threading.Thread.Sleep(1000);
						if (servCtrl.Status == ServiceControllerStatus.StopPending)
						{
							for (int i = 0; i < 120; i++ )
							{
								if (servCtrl.Status != ServiceControllerStatus.StopPending)
								{
									break;
								}
								System.Threading.Thread.Sleep(1000);
							}
						}


						if (Logger.IsInfoEnabled) Logger.Info(string.Format("Service {0} has been stopped",serviceName));
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled) Logger.Error("Failed to stop service: "+ serviceName, e);
				}
			}

			if (Logger.IsDebugEnabled) Logger.Debug("Worker.StopService() : End");

		}

		/// <summary>
		/// Waits up to 60 s while a service reads StopPending, then calls Start on any service that
		/// is not Running. An unknown service name throws and is logged, and the remaining names
		/// are still handled.
		/// </summary>
		public static void StartService(String[] serviceList)
		{
			if (Logger.IsDebugEnabled) Logger.Debug("Worker.StartService() : Begin");
			if (serviceList == null)
			{
				return;
			}

			foreach (String serviceName in serviceList)
			{
				try
				{
					ServiceController servCtrl = new ServiceController(serviceName);
					if (Logger.IsDebugEnabled) Logger.DebugFormat("The service {0} status is {1}.", serviceName, servCtrl.Status);
					
					// stop with pending should wait 60 seconds to start back up
					if (servCtrl.Status == ServiceControllerStatus.StopPending)
					{
						for (int i = 0; i < 60; i++ )
						{
							if (servCtrl.Status != ServiceControllerStatus.StopPending)
							{
								break;
							}

							System.Threading.Thread.Sleep(1000);
						}
					}

					if (servCtrl.Status != ServiceControllerStatus.Running)
					{
						if (Logger.IsInfoEnabled) Logger.Info("Preparing to start service: "+ serviceName);
						servCtrl.Start();

						if (Logger.IsInfoEnabled) Logger.Info(string.Format("Service {0} has been started",serviceName));
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled) Logger.Error("Failed to start service: "+ serviceName, e);
				}
			}

			if (Logger.IsDebugEnabled) Logger.Debug("Worker.StartService() : End");
		}
	}
}
