/*
 * Declares the fixed names the maintenance code uses and the Windows service that hosts
 * UpdateController. Constants holds service names and the agent shutdown mutex name. Keys holds
 * the hashtable entry names read by UpdateInfo and the registry value name for the shared folder.
 * AgentMaintService registers under the maintenance service name, creates and starts a new
 * controller in OnStart and stops it in OnStop.
 */
extern alias mono;
using mono::System.ServiceProcess;
using log4net;

namespace dradaria.agent.common
{
	public static class Constants
	{
		public static readonly string AGENT_SERVICENAME = "Windows Agent Service";
		public static readonly string WSP_SERVICENAME = "Windows Software Probe Service";
		public static readonly string AGENT_MAINTENANCE_SERVICENAME = "Windows Agent Maintenance Service";
		public static readonly string WSP_MAINTENANCE_SERVICENAME = "Windows Software Probe Maintenance Service";
		public static readonly string AGENT_SHUTDOWN_MUTEX_NAME = @"Global\BranovikAgentShutdownMutex";
	}
}

namespace dradaria.agent.UpdateClient
{
    /// <summary>
    /// The first four keys are the entries UpdateInfo reads from each package hashtable.
    /// REGISTRY_KEY_SHARED is the registry value that UpdateController and Worker both read to
    /// locate the shared folder.
    /// </summary>
    public class Keys
    {
        public const string UPGRADE_SOURCEDIRECTORY     = "SourceDirectory";
        public const string UPGRADE_DESTDIRECTORY       = "DestDirectory";
        public const string UPGRADE_FILELIST            = "FileList";
        public const string UPGRADE_RESTARTSERVICELIST  = "RestartServiceList";
        public const string REGISTRY_KEY_SHARED			= "Shared";
    }

    class AgentMaintService : ServiceBase
    {
        //define variable for service logging
		private static readonly ILog Logger = LogManager.GetLogger(typeof(AgentMaintService));

        private System.ComponentModel.IContainer components;
		private UpdateController controller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
			this.ServiceName = dradaria.agent.common.Constants.AGENT_MAINTENANCE_SERVICENAME;
        }

        //constructor
        public AgentMaintService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each start builds a new controller, so its timer and watcher belong to this service run.
        /// </summary>
        protected override void OnStart(string[] args)
        {
			controller = new UpdateController();
            controller.start();

			if (Logger.IsInfoEnabled) Logger.Info("***** Successfully started Agent Maintenance Service ****");
        }

        /// <summary>
        /// The null check covers a stop that arrives before OnStart has created a controller.
        /// </summary>
        protected override void OnStop()
        {
			if (controller != null)
			{
				controller.stop();
			}
        }

    }
}
