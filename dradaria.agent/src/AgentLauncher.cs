/*
 * Chooses one of two modes from the command line. If the first argument is /UploadLogs, in any
 * letter case, it uploads logs once and prints any exception to the console. Otherwise it hands an
 * AgentService to the Windows service host.
 */
extern alias mono;
using System;
using mono::System.ServiceProcess;

using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent
{
    internal static class AgentLauncher
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
		private static void Main(string[] args)
		{
			if (args.Length > 0 && args[0].Equals("/UploadLogs", System.StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					System.Console.WriteLine("/UploadLogs - this will update all appliance logs to an FTP server.");
					LogFileUploader logUploader = new LogFileUploader();
					logUploader.UploadLogs();
				}
				catch (System.Exception e)
				{
					System.Console.WriteLine("Exception caught: " + e);
				}
			}
			else
			{
				ServiceBase[] ServicesToRun;
				ServicesToRun = new ServiceBase[] { new AgentService() };
				// ServiceBase.Run blocks until every listed service has stopped.
				ServiceBase.Run(ServicesToRun);
			}
		}
	}
}
