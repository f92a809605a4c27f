extern alias mono;
using mono::System.ServiceProcess;

namespace dradaria.agent.UpdateClient
{
    static class AgentMaintLauncher
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] 
			{ 
				new AgentMaintService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
