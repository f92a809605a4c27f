using System;
using System.Threading;
using dradaria.agent.AVDefenderMaintenance;
using dradaria.agent.framework;

namespace EndpointSecurity
{
    /// <summary>
    /// The agent side of the endpoint security product: while started, it tells the scan tasks
    /// when new report data is due (NewReportAvailable, cleared by the task that reports it) and
    /// whether the installation settings changed since a given time. While the product is
    /// installed it runs the AV Defender tasks manager, which keeps the product's bridge running.
    /// </summary>
    public class EndpointSecurityMaintenance
    {
        private static readonly object instanceLock = new object();
        private static EndpointSecurityMaintenance instance;

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(EndpointSecurityMaintenance)));

        private volatile bool started;
        private volatile bool newReportAvailable;
        private Thread avDefenderTasksThread;

        private EndpointSecurityMaintenance()
        {
        }

        public static EndpointSecurityMaintenance Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new EndpointSecurityMaintenance();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Set when new report data is due; reads false while the maintenance is stopped.
        /// </summary>
        public bool NewReportAvailable
        {
            get { return this.started && this.newReportAvailable; }
            set { this.newReportAvailable = value; }
        }

        /// <summary>
        /// Starts reporting; a product the server already drives has its first report due at once.
        /// </summary>
        public void Start()
        {
            this.started = true;
            if (AV1Config.Instance.EndpointSecurityInstallationStatus != EndpointSecurityInstallationStatus.NotInstalled)
            {
                this.newReportAvailable = true;
            }
            StartAVDefenderTasksManager();
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("EndpointSecurityMaintenance started, installation status {0}.", AV1Config.Instance.EndpointSecurityInstallationStatus); }
        }

        public void Stop()
        {
            this.started = false;
            lock (instanceLock)
            {
                if (this.avDefenderTasksThread != null)
                {
                    this.avDefenderTasksThread.Abort();
                    this.avDefenderTasksThread = null;
                }
            }
            if (Logger.IsInfoEnabled) { Logger.Info("EndpointSecurityMaintenance stopped."); }
        }

        /// <summary>
        /// While started and the product is installed, runs the AV Defender tasks manager on a
        /// thread of its own (once), for the managed product when the server sent the install.
        /// </summary>
        public void StartAVDefenderTasksManager()
        {
            EndpointSecurityInstallationStatus status = AV1Config.Instance.EndpointSecurityInstallationStatus;
            lock (instanceLock)
            {
                if (!this.started || status == EndpointSecurityInstallationStatus.NotInstalled || this.avDefenderTasksThread != null)
                {
                    return;
                }
                bool managed = status == EndpointSecurityInstallationStatus.CentralSentCommand;
                this.avDefenderTasksThread = new Thread(delegate() { AVDefenderTasksManager.Instance.Start(managed); });
                this.avDefenderTasksThread.Name = "AVDefenderTasksManager";
                this.avDefenderTasksThread.IsBackground = true;
                this.avDefenderTasksThread.Start();
            }
        }

        /// <summary>
        /// True when the installation settings changed after the given local time.
        /// </summary>
        public bool IsNewInstallationInfoAvaialable(DateTime sinceLocal)
        {
            DateTime changed = AV1Config.Instance.InstallationInfoTime;
            return changed != DateTime.MinValue && changed.ToLocalTime() > sinceLocal;
        }

        /// <summary>
        /// Drops the instance after Stop; the next use starts from the saved settings.
        /// </summary>
        public static void Cleanup()
        {
            lock (instanceLock)
            {
                instance = null;
            }
        }
    }
}
