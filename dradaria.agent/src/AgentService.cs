extern alias mono;
using System;
using System.IO;
using System.Threading;
using mono::System.ServiceProcess;
using log4net;
using log4net.Config;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent
{
    /// <summary>
    /// The Windows service of the agent. OnStart configures logging from ..\config\log4net.config
    /// and starts the AgentController; OnStop stops it while holding the shutdown mutex, which the
    /// maintenance service waits on before it restarts a stopped agent. A system shutdown also
    /// tells the server that the appliance goes down.
    /// </summary>
    public class AgentService : ServiceBase
    {
        public const string AGENT_SERVICENAME = "Windows Agent Service";
        public const string AGENT_SHUTDOWN_MUTEX_NAME = @"Global\BranovikAgentShutdownMutex";
        public const string LOG_CONFIG_FILE = "log4net.config";

        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentService)));

        private AgentController controller;
        private Thread startThread;

        public AgentService()
        {
            this.ServiceName = AGENT_SERVICENAME;
            this.CanStop = true;
            this.CanShutdown = true;
            this.AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            FileInfo logConfig = new FileInfo(Path.Combine(Utility.GetConfigFolder(), LOG_CONFIG_FILE));
            if (logConfig.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(logConfig);
            }
            else
            {
                BasicConfigurator.Configure();
            }
            Logger.Info("***** Starting " + AGENT_SERVICENAME + " *****");

            this.controller = new AgentController();
            // The controller's start waits on the server and on delayed subsystems, so it runs
            // apart from the service control thread.
            this.startThread = new Thread(this.StartController);
            this.startThread.Name = "AgentControllerStart";
            this.startThread.Start();
        }

        protected override void OnStop()
        {
            this.StopController();
        }

        protected override void OnShutdown()
        {
            if (this.controller != null)
            {
                this.controller.SendShutDownMessageToDMS();
            }
            this.StopController();
        }

        private void StartController()
        {
            try
            {
                this.controller.start();
                Logger.Info("***** Successfully started " + AGENT_SERVICENAME + " *****");
            }
            catch (Exception e)
            {
                Logger.Fatal("The agent failed to start.", e);
            }
        }

        private void StopController()
        {
            if (this.controller == null)
            {
                return;
            }
            using (Mutex shutdownMutex = new Mutex(true, AGENT_SHUTDOWN_MUTEX_NAME))
            {
                try
                {
                    if (this.startThread != null && !this.startThread.Join(60000))
                    {
                        Logger.Warn("The agent is stopped before its start completed.");
                    }
                    this.controller.stop();
                    this.controller = null;
                    Logger.Info("***** " + AGENT_SERVICENAME + " stopped *****");
                }
                finally
                {
                    shutdownMutex.ReleaseMutex();
                }
            }
        }
    }
}
