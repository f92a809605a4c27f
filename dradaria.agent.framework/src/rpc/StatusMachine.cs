/*
 * Tracks the agent's connection state as a singleton. It holds a primary AgentStatus for the
 * scan-task channel, a secondary AgentStatus2 for the asset- and interface-discovery channels, and
 * the three session IDs, which are persisted in ServerConfig. A self-rescheduling ping timer,
 * enabled by Start, drives recovery: each tick pings or says hello to the server, updates both
 * statuses and picks the next interval from the outcome. Callers report failed server calls
 * through ProcessError, which maps exception types and SOAP message codes to statuses. They fetch
 * session IDs through GetSessionId, which opens sessions on demand. Every Status write goes
 * through a setter that holds back Normal during a server-busy window and refuses to leave Stop.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.rpc
{

    #region StatusMachine Class

    /// <summary>
    /// This class contains state information about the agent.  It keeps track
    /// of the agents current status, it also keeps track of the current
    /// session id associated with this agent.
    /// </summary>
    public class StatusMachine
    {
        #region Constants

        /// <summary>
        /// Codes that ProcessError looks for at the start of a SoapException message; the
        /// expired-session text is the exception, since it is searched for anywhere in the message
        /// with Contains.
        /// </summary>
        public const string SERVER_CODE_INVALID_SESSION = "4000";
        public const string SERVER_CODE_INVALID_ASSET_DISCOVERY_SESSION = "1504";
        public const string SERVER_CODE_INVALID_APPLIANCE = "3031";
        public const string SERVER_CODE_BUSY = "8400";
        public const string SERVER_CODE_BUSY_UPGRADE = "1113";
        public const string SERVER_CODE_GENERIC_ERROR = "5000";
        public const string SERVER_CODE_EXPIRED_SESSION = "SessionID not found or has expired";
        public const string SERVER_CODE_NETWORK_ERROR = "9999";

        #endregion

        #region Member Variables

        /// <summary>
        /// Created eagerly by the static initializer, so every caller of Instance shares this one
        /// object and its timer.
        /// </summary>
        private static StatusMachine instance = new StatusMachine();
        private static AgentLog log = new AgentLog(log4net.LogManager.GetLogger(typeof(StatusMachine)));

        /// <summary>
        /// Counts consecutive ping outcomes of NetworkError. It is reset at the start of a tick
        /// once Status is no longer NetworkError. Values 1 and 2 get a short retry, and the value 1
        /// makes DoRemedialAction record the start time.
        /// </summary>
        private int networkErrorCounter = 0;
        /// <summary>
        /// Start of the current server-busy window. DateTime.MinValue means no window, so the
        /// Status setter accepts Normal at once because the time since then always exceeds
        /// ServerBusyWaitTime.
        /// </summary>
        private DateTime lastServerBusyTime = DateTime.MinValue;
        /// <summary>
        /// The 1970 date marks "not in a network-error run"; DoRemedialAction overwrites it on the
        /// first error of a run, and the ping callback restores it when the run ends.
        /// </summary>
        private DateTime startTimeNetworkError = new DateTime(1970, 1, 1);

        /// <summary>
        /// Guards lastServerBusyTime and serverBusyStatusConfirmed, which are shared between the
        /// Status setter and the ServerBusy branch of the ping callback.
        /// </summary>
        private object lastServerBusyTimeLock = new object();

        private static ServerProxy proxy = ServerProxy.Instance;

        /// <summary>
        /// Serializes writes to Status; reads of the status field are not locked.
        /// </summary>
        private object lockStatus = new object();
        /// <summary>
        /// Serializes writes to Status2 so the compare-and-log-and-assign in its setter happens as
        /// one step.
        /// </summary>
        private object lockStatus2 = new object();
        private object lockGetSessionId = new object();

        /// <summary>
        /// These lock objects are exposed through public properties below so that other code can
        /// synchronize with this class on the same objects.
        /// </summary>
        private object applianceActionUpdateLock = new object();
        private object scanTaskSessionIDLock = new object();
        private object applianceUpgradeStatusSendLock = new object();
        private object assetDiscoverySessionIDLock = new object();
        private object interfaceDiscoSessionIDLock = new object();

        /// <summary>
        /// Backing delegate for NewSessionIdReceived; the custom accessors update it without a
        /// lock.
        /// </summary>
        NewSessionIdReceivedEventHandler newSessionIdReceived;
        /// <summary>
        /// Becomes true once a ping made while ServerBusy still answers ServerBusy. While false,
        /// the busy state rests only on an error report, so the next tick pings at once instead of
        /// waiting out the busy window.
        /// </summary>
        volatile bool serverBusyStatusConfirmed = false;
        private TimerReplacement pingTask;

        /// <summary>
        /// Written only through the Status setter, which gates transitions; the ping callback and
        /// ProcessError both write it.
        /// </summary>
        private AgentStatus status;
        private AgentStatus2 status2;

        /// <summary>
        /// Set once the appliance has stayed invalid past the orphan wait; read through
        /// UninstallAgent.
        /// </summary>
        private bool uninstallAgent = false;

        /// <summary>
        /// The timer starts at a 1000 ms interval with AutoReset on, but it is not enabled until
        /// Start is called.
        /// </summary>
        private StatusMachine()
        {
            this.pingTask = new TimerReplacement("Ping", log, 1000);
            this.pingTask.Elapsed += new IntervalElapsedEventHandler(this.PingTimerCallback);
            this.pingTask.AutoReset = true;
        }

        /// <summary>
        /// The add and remove accessors use a compare-and-swap loop instead of a lock, so
        /// concurrent subscriptions cannot overwrite each other.
        /// </summary>
        public event NewSessionIdReceivedEventHandler NewSessionIdReceived
        {
            add
            {
                NewSessionIdReceivedEventHandler current;
                NewSessionIdReceivedEventHandler comparand;
                do
                {
                    // Snapshot the current list and build the new one from it. If another thread
                    // replaced the field in between, CompareExchange returns that other value
                    // instead of the snapshot, and the loop retries with a fresh snapshot.
                    comparand = this.newSessionIdReceived;
                    NewSessionIdReceivedEventHandler combined = (NewSessionIdReceivedEventHandler)Delegate.Combine(comparand, value);
                    current = Interlocked.CompareExchange<NewSessionIdReceivedEventHandler>(ref this.newSessionIdReceived, combined, comparand);
                }
                while (current != comparand);
            }
            remove
            {
                NewSessionIdReceivedEventHandler current;
                NewSessionIdReceivedEventHandler comparand;
                do
                {
                    // Same retry scheme as add, using Delegate.Remove; removing a handler that is
                    // not subscribed leaves the list unchanged.
                    comparand = this.newSessionIdReceived;
                    NewSessionIdReceivedEventHandler combined = (NewSessionIdReceivedEventHandler)Delegate.Remove(comparand, value);
                    current = Interlocked.CompareExchange<NewSessionIdReceivedEventHandler>(ref this.newSessionIdReceived, combined, comparand);
                }
                while (current != comparand);
            }
        }

        #endregion

        #region Public Methods and Accessors

        /// <summary>
        /// This method will return the singelton instance of the status machine
        /// object 
        /// </summary>
        /// <returns></returns>
        public static StatusMachine Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Enables the ping timer; from then on PingTimerCallback runs repeatedly at whatever
        /// interval the previous tick chose.
        /// </summary>
        public void Start()
        {
            if (log.IsWarnEnabled)
                log.Warn("StatusMachine.Start() begin");

            this.pingTask.Enabled = true;

            if (log.IsWarnEnabled)
                log.Warn("StatusMachine.Start() end");
        }

        /// <summary>
        /// Disposes the ping timer. Any exception is logged and swallowed so that the caller's
        /// shutdown continues.
        /// </summary>
        public void Stop()
        {
            if (log.IsWarnEnabled)
                log.Warn("StatusMachine.Stop() begin");

           try
            {
                this.pingTask.Dispose();
            }
            catch(System.Exception e) {
                if (log.IsErrorEnabled)
                    log.Warn("Error in StatusMachine.Stop(): " + e);
            }

            if (log.IsWarnEnabled)
                log.Warn("StatusMachine.Stop() end");
        }

        /// <summary>
        /// New sessionId recieved via XMPP
        /// </summary>
        /// <param name="applianceID">ID of the appliance to use.</param>
        /// <param name="sessionID">Session ID Recieved</param>
        public void NewSessionIdReceivedOverXMPP(int applianceID, int sessionID)
        {
            if(log.IsInfoEnabled)
                log.InfoFormat("NewSessionIdReceivedOverXMPP(ApplianceID={0}, SessionID={1}) begin", applianceID, sessionID);

            // The appliance ID is compared against the scan-task, asset-discovery and
            // interface-discovery IDs in that order, and only the first match is updated. An ID
            // that matches none of them changes nothing.
            if (this.GetApplianceId(ServerProxyType.ScanTask) == applianceID)
            {
                if (log.IsDebugEnabled)
                    log.Debug("NewSessionIdReceivedOverXMPP() waiting for scanTaskSessionIDLock");
                lock (scanTaskSessionIDLock)
                {
                    if (log.IsDebugEnabled)
                        log.Debug("NewSessionIdReceivedOverXMPP() obtained scanTaskSessionIDLock");
                    // Status is set to Normal before the new ID is stored. The setter can still
                    // turn this into ServerBusy inside a busy window, and it ignores the write
                    // entirely once Status is Stop.
                    this.Status = AgentStatus.Normal;
                    // Storing a changed positive ID persists it to ServerConfig and raises
                    // NewSessionIdReceived.
                    this.ScanTaskSessionId = sessionID;
                }
                if (log.IsDebugEnabled)
                    log.Debug("NewSessionIdReceivedOverXMPP() releasing scanTaskSessionIDLock");
            }
            else if (this.GetApplianceId(ServerProxyType.AssestDisco) == applianceID)
            {                
                lock (assetDiscoverySessionIDLock)
                {
                    // Clears only the asset half of Status2: the combined invalid state drops to
                    // InvalidInterfaceSession. Any other Status2 value, including the
                    // appliance-invalid ones, is left as it is.
                    if(this.Status2 == AgentStatus2.InvalidAssetSession)
                        this.Status2 = AgentStatus2.Normal;
                    else if(this.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                        this.Status2 = AgentStatus2.InvalidInterfaceSession;
                    this.AssetDiscoSessionID = sessionID;
                }
            }
            else if (this.GetApplianceId(ServerProxyType.InterfaceDisco) == applianceID)
            {
                lock (interfaceDiscoSessionIDLock)
                {
                    // Mirror of the asset case: only the interface half of Status2 is cleared.
                    if (this.Status2 == AgentStatus2.InvalidInterfaceSession)
                        this.Status2 = AgentStatus2.Normal;
                    else if (this.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                        this.Status2 = AgentStatus2.InvalidAssetSession;
                    this.InterfaceDiscoSessionID = sessionID;
                }
            }
            if (log.IsInfoEnabled)
                log.Info("NewSessionIdReceivedOverXMPP() end");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs on every timer tick. It first tidies the network-error counter and the persisted
        /// invalid-appliance start time. While Status is Normal or Normal2, it works on recovering
        /// Status2. Otherwise it probes the server according to the current Status, chooses the
        /// next interval from the result and stores that result as the new Status.
        /// </summary>
        private void PingTimerCallback()
        {
            try
            {
                // Stop is terminal because the Status setter refuses to leave it, so once stopped
                // the timer keeps firing but each tick returns here.
                if (this.Status == AgentStatus.Stop)
                    return;

                // A network-error run has ended, so the counter and the start-time marker are
                // reset; the next error starts a new run at count 1.
                if (this.Status != AgentStatus.NetworkError && this.networkErrorCounter != 0)
                {
                    this.networkErrorCounter = 0;
                    this.startTimeNetworkError = new DateTime(1970, 1, 1);
                }

                // Thanks to the && order, the extra ping is sent only while an invalid-appliance
                // start time is still stored. A Normal reply clears the stored time so the orphan
                // countdown starts over if the appliance goes invalid again.
                if (this.Status == AgentStatus.Normal && ApplianceConfig.Instance.InvalidApplianceStartTime != 0 && proxy.Ping(ServerProxyType.ScanTask) == AgentStatus.Normal)
                {
                    ApplianceConfig.Instance.InvalidApplianceStartTime = 0;    // Reset StartTime in AppliceConfig if Ping returns Normal (Indicates Appliance is now active/valid)
                    ApplianceConfig.Instance.Save();
                }
                
                // Status2 is only worked on while the primary channel is healthy; a primary
                // failure is handled in the else branch instead.
                if (this.Status == AgentStatus.Normal || Instance.Status == AgentStatus.Normal2)
                {
                    if (this.Status2 == AgentStatus2.Normal)
                        return;
                    // For the agent deploy type the discovery channels are not recovered; the
                    // method returns early and leaves the interval as it is.
                    if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.agent)
                        return;

                    // tmp only receives the statuses returned by hello and ping; the hello results
                    // are not copied into Status here.
                    AgentStatus tmp = this.Status;
                    if (this.Status2 == AgentStatus2.InvalidAssetSession || this.Status2 ==
        AgentStatus2.InvalidInterfaceSession || this.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                    {
                        // Both locks are taken, asset first and then interface, so that Status2
                        // and both cached IDs change as one step relative to GetSessionId and
                        // NewSessionIdReceivedOverXMPP, which each take only one of these locks.
                        lock (assetDiscoverySessionIDLock)
                        {
                            lock (interfaceDiscoSessionIDLock)
                            {
                                // The flags record which hellos were attempted, so that only those
                                // cached IDs are overwritten. A failed hello is stored too, which
                                // replaces a stale ID with the returned value.
                                bool flag1 = false;
                                bool flag2 = false;
                                int assetSessionID = -1;
                                int interfaceSessionID = -1;
                                if (this.Status2 == AgentStatus2.InvalidAssetSession || this.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                                {
                                    flag1 = true;
                                    assetSessionID = proxy.SessionHello(ServerProxyType.AssestDisco, out tmp);
                                    if (assetSessionID > 0)
                                    {
                                        // Example: Status2 is
                                        // InvalidAssetSessionAndInvalidInterfaceSession and the
                                        // asset hello returns 42. Status2 becomes
                                        // InvalidInterfaceSession, so the next block also tries
                                        // the interface hello in this same tick.
                                        if (this.Status2 == AgentStatus2.InvalidAssetSession)
                                            this.Status2 = AgentStatus2.Normal;
                                        else
                                            this.Status2 = AgentStatus2.InvalidInterfaceSession;
                                    }
                                }
                                if (this.Status2 == AgentStatus2.InvalidInterfaceSession || this.Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                                {
                                    flag2 = true;
                                    interfaceSessionID = proxy.SessionHello(ServerProxyType.InterfaceDisco, out tmp);
                                    if (interfaceSessionID > 0)
                                    {
                                        if (this.Status2 == AgentStatus2.InvalidInterfaceSession)
                                            this.Status2 = AgentStatus2.Normal;
                                        else
                                            this.Status2 = AgentStatus2.InvalidAssetSession;
                                    }
                                }
                                if (flag1)
                                    this.AssetDiscoSessionID = assetSessionID;
                                if (flag2)
                                    this.InterfaceDiscoSessionID = interfaceSessionID;
                            }
                        }
                    }
                    else if (this.Status2 == AgentStatus2.InvalidAssetAppliance || this.Status2 ==
        AgentStatus2.InvalidInterfaceAppliance)
                    {
                        // For appliance-invalid states the scan-task channel is pinged. On Normal
                        // the appliance config is reloaded when both parts come back, and Status2
                        // is reset to Normal even if they do not. On any other reply Status2 stays
                        // as it is, and the next try comes after 60 seconds.
                        tmp = proxy.Ping(ServerProxyType.ScanTask);
                        if (tmp == AgentStatus.Normal)
                        {
                            T_Appliance agentAppliance = null;
                            T_ConfigValue[] agentConfigValues = null;
                            proxy.getApplianceConfig(ref agentAppliance, ref agentConfigValues);
                            if (agentAppliance != null && agentConfigValues != null)
                            {
                                if (log.IsInfoEnabled)
                                    log.Info("Updating appliance config file...");
                                AgentConfigManager.UpdateApplianceConfig(agentConfigValues);
                            }
                            this.Status2 = AgentStatus2.Normal;
                        }
                    }
                    else
                    {
                        // Any other Status2 value is simply reset to Normal.
                        this.Status2 = AgentStatus2.Normal;
                    }
                    // A healthy Status2 resumes 1-second ticks; an unresolved one is retried once
                    // a minute.
                    if (this.Status2 == AgentStatus2.Normal)
                        this.pingTask.Interval = 1000;
                    else
                        this.pingTask.Interval = 60 * 1000;
                }
                else
                {
                    //***************WHEN STATUS IS NOT NORMAL*************

                    AgentStatus proxyStatus = this.Status;

                    // After a network error, the scan-task ping is tried first. If it still fails,
                    // TestServerEndPoints is tried with the configured appliance ID, and its
                    // result decides the new status.
                    if (Instance.Status == AgentStatus.NetworkError)
                    {
                        proxyStatus = proxy.Ping(ServerProxyType.ScanTask);

                        if (proxyStatus == AgentStatus.NetworkError)
                        {
                            proxyStatus = proxy.TestServerEndPoints(ApplianceConfig.Instance.ApplianceID);
                        } 
                    }
                    else if (Instance.Status == AgentStatus.InvalidAppliance)
                    {
                        // If the ping comes back Normal, the appliance config is refreshed before
                        // the switch below, which sets a 1-second interval and the Normal status.
                        proxyStatus = proxy.Ping(ServerProxyType.ScanTask);
                        if (proxyStatus == AgentStatus.Normal)
                        {
                            T_Appliance agentAppliance = null;
                            T_ConfigValue[] agentConfigValues = null;
                            proxy.getApplianceConfig(ref agentAppliance, ref agentConfigValues);
                            if ((agentAppliance != null) && (agentConfigValues != null))
                            {
                                if (log.IsInfoEnabled)
                                    log.Info("Updating appliance config file...");
                                AgentConfigManager.UpdateApplianceConfig(agentConfigValues);
                            }
                        }
                    }
                    else if (Instance.Status == AgentStatus.InvalidSession)
                    {
                        // The hello under the scan-task lock both decides the new status and, when
                        // it yields an ID, stores it. The lock is re-entrant, so the
                        // ScanTaskSessionId setter can take it again.
                        int sessionID = -1;
                        lock (scanTaskSessionIDLock)
                        {
                            // First send hello to be sure we should change our status to normal.
                            sessionID = proxy.SessionHello(ServerProxyType.ScanTask, out proxyStatus);

                            // If not, set us back to InvalidSession
                            this.Status = proxyStatus;

                            // Or if we are normal, reset the session id.
                            if (sessionID != -1)
                                this.ScanTaskSessionId = sessionID;
                        }
                    }
                    else if (Instance.Status == AgentStatus.ServerBusy)
                    {
                        // Holding this lock keeps the Status setter from moving the busy window
                        // while it is checked and updated.
                        lock (lastServerBusyTimeLock)
                        {
                            // Pings at once if busy is not yet confirmed; otherwise it pings only
                            // after ServerBusyWaitTime has passed since the window began. Example:
                            // with a wait of 30000 ms, a confirmed window and 20 s elapsed, no
                            // ping is sent and proxyStatus stays ServerBusy.
                            if (!serverBusyStatusConfirmed || DateTime.Now > Instance.lastServerBusyTime + new TimeSpan(0, 0, 0, 0, ApplianceConfig.Instance.ServerBusyWaitTime))
                            {
                                proxyStatus = proxy.Ping(ServerProxyType.ScanTask);
                                if (proxyStatus == AgentStatus.Normal)
                                {
                                    // Clearing the window start lets the Status setter accept
                                    // Normal immediately. For a confirmed window the start is
                                    // kept, so the setter keeps ServerBusy until the full wait has
                                    // passed.
                                    if (!serverBusyStatusConfirmed)
                                        this.lastServerBusyTime = DateTime.MinValue;
                                    // If the server has maintenance, it will return a normal ping response even when server is busy.
                                    // A normal response means the busy condition has passed, and the agent must set its status back to normal.
                                    // The server maintenance will expire within server busy timeout.
                                    // No need to reset the ping time in such a case, it should back to normal anyway.
                                }
                                else if (proxyStatus == AgentStatus.ServerBusy)
                                {
                                    // The return code of server busy is still busy, ping again only if do not get a normal ping when server is busy.
                                    // Wait for one more cycle even there is no server busy return code.
                                    serverBusyStatusConfirmed = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Every other status, including ServerUpgrading, is probed with a plain
                        // scan-task ping.
                        proxyStatus = proxy.Ping(ServerProxyType.ScanTask);

                    }

                    // Chooses the next tick interval from the probe result; a value not listed
                    // here keeps the current interval.
                    switch (proxyStatus)
                    {
                        case AgentStatus.NetworkError:
                            // The counter is incremented before DoRemedialAction, because that
                            // method treats count 1 as the start of a run.
                            this.networkErrorCounter++;
                            DoRemedialAction();

                            // The first two consecutive errors are retried after 10 seconds; later
                            // ones back off to the configured range.
                            if (this.networkErrorCounter <= 2)
                            {
                                this.pingTask.Interval = 10 * 1000;
                                if (log.IsErrorEnabled)
                                    log.ErrorFormat(" *** NOTE *** Network error. Will wait for: {0} milliseconds before reconnecting to the server. Network Error Counter: {1}", pingTask.Interval, networkErrorCounter);
                            }
                            else
                            {
                                // The wait is NetworkErrorMinWaitTime plus a random offset below
                                // the range. Example: min 60000 and max 120000 give a range of
                                // 60000 and a wait from 60000 to 119999 ms. If max is not above
                                // min, the wait is exactly min.
                                int waitTime = ApplianceConfig.Instance.NetworkErrorMinWaitTime;
                                if (ApplianceConfig.Instance.NetworkErrorMaxWaitTime > ApplianceConfig.Instance.NetworkErrorMinWaitTime)
                                {
                                    int range = ApplianceConfig.Instance.NetworkErrorMaxWaitTime - ApplianceConfig.Instance.NetworkErrorMinWaitTime;
                                    waitTime += new Random().Next(range);
                                    if (log.IsErrorEnabled)
                                        log.ErrorFormat(" *** NOTE *** Network error. Will wait for: {0} milliseconds before reconnecting to the server.", waitTime);
                                }
                                this.pingTask.Interval = waitTime;
                            }
                            break;
                        case AgentStatus.ServerBusy:
                            // Busy and upgrading replies both wait ServerBusyWaitTime before the
                            // next tick.
                            this.pingTask.Interval = ApplianceConfig.Instance.ServerBusyWaitTime;
                            break;
                        case AgentStatus.ServerUpgrading:
                            this.pingTask.Interval = ApplianceConfig.Instance.ServerBusyWaitTime;
                            break;
                        case AgentStatus.InvalidSession:
                            this.pingTask.Interval = 60 * 1000;
                            break;
                        case AgentStatus.InvalidAppliance:
                            if (log.IsInfoEnabled)
                                log.Info("PingTimerCallback:InvalidAppliance");

                            // The time the appliance first became invalid is persisted as ticks in
                            // ApplianceConfig, so the countdown survives restarts; a stored value
                            // below 1 means it is not set.
                            DateTime invalidApplianceStartTime;
                            if (ApplianceConfig.Instance.InvalidApplianceStartTime < 1)
                            {
                                invalidApplianceStartTime = System.DateTime.Now;
                                ApplianceConfig.Instance.InvalidApplianceStartTime = invalidApplianceStartTime.Ticks;
                                ApplianceConfig.Instance.Save();
                            }
                            else
                            {
                                invalidApplianceStartTime = new System.DateTime(ApplianceConfig.Instance.InvalidApplianceStartTime);
                                // A stored time in the future, or more than a year old, is
                                // replaced by now, which restarts the countdown.
                                if (invalidApplianceStartTime > System.DateTime.Now || invalidApplianceStartTime < System.DateTime.Now.AddYears(-1))
                                {
                                    invalidApplianceStartTime = System.DateTime.Now;
                                    ApplianceConfig.Instance.InvalidApplianceStartTime = invalidApplianceStartTime.Ticks;
                                    ApplianceConfig.Instance.Save();
                                }
                            }

                            if (log.IsInfoEnabled)
                                log.InfoFormat("PingTimerCallback:InvalidAppliance: startTime: {0}", invalidApplianceStartTime.ToString());

                            int waitUninstallOrphanSecs = ApplianceConfig.Instance.WaitUninstallOrphanSecs;
                            int waitUninstallOrphanCheckIntervalSecs = ApplianceConfig.Instance.WaitUninstallOrphanCheckIntervalSecs;
                            // Non-positive configured values fall back to these defaults, given in
                            // seconds.
                            if (waitUninstallOrphanSecs <= 0)
                                waitUninstallOrphanSecs = 432000; // 5 days, which is the default value
                            if (waitUninstallOrphanCheckIntervalSecs <= 0)
                                waitUninstallOrphanCheckIntervalSecs = 18000; // 5 hours, this shouldn't happen

                            TimeSpan interval = DateTime.Now - invalidApplianceStartTime;
                            TimeSpan ts = new TimeSpan(0, 0, waitUninstallOrphanCheckIntervalSecs);
                            TimeSpan waitUninstallSpan = new TimeSpan(0, 0, waitUninstallOrphanSecs);

                            if (log.IsInfoEnabled)
                                log.InfoFormat("PingTimerCallback:InvalidAppliance: waitUninstallOrphanSecs:{0} waitUninstallOrphanCheckIntervalSecs:{1} timeSpan:{2}", waitUninstallOrphanSecs.ToString(), waitUninstallOrphanCheckIntervalSecs.ToString(), interval.ToString());

                            // During the first check interval the appliance is re-pinged every 15
                            // minutes. This only applies when that interval is longer than 2
                            // seconds; otherwise the code goes straight to the countdown.
                            if (interval < ts && waitUninstallOrphanCheckIntervalSecs > 2)
                            {
                                this.pingTask.Interval = 900000;// 15 min
                                if (log.IsInfoEnabled)
                                    log.InfoFormat("PingTimerCallback:InvalidAppliance: reset ping interval to:{0}", pingTask.Interval.ToString());
                            }
                            else
                            {
                                // The orphan wait is measured from the end of the check interval,
                                // not from the start time.
                                interval -= ts;
                                if (log.IsInfoEnabled)
                                    log.InfoFormat("PingTimerCallback:InvalidAppliance timeSpan {0} waitUninstallSpan {1}.", interval.ToString(), waitUninstallSpan.ToString());

                                if (interval < waitUninstallSpan)
                                {
                                    // Sets the next tick for when the shifted elapsed time reaches
                                    // the next whole day. Example: a 5-hour check interval and 35
                                    // hours elapsed leave 30 hours; Days is 1, so tm is 48 hours
                                    // and the next ping comes in 18 hours.
                                    TimeSpan tm = new TimeSpan(interval.Days + 1, 0, 0, 0);// round to 0 hour
                                    try
                                    {
                                     this.pingTask.Interval = (int)(tm - interval).TotalMilliseconds;
                                    }
                                    catch (InvalidCastException)
                                    {
                                        this.pingTask.Interval = 900000; // Got exception, reset to 15 min.
                                    }                                     
                                    if (log.IsInfoEnabled)
                                        log.InfoFormat("PingTimerCallback:InvalidAppliance: new ping interval :{0}", pingTask.Interval.ToString());
                                }
                                else
                                {
                                    if (log.IsInfoEnabled)
                                        log.InfoFormat("PingTimerCallback:InvalidAppliance: Set UninstallAgent flag to true after {0} secs.", waitUninstallOrphanSecs);

                                    // The flag is exposed through UninstallAgent. Setting Stop
                                    // makes every later tick return at once, and the assignment of
                                    // proxyStatus after the switch is ignored because the setter
                                    // never leaves Stop.
                                    this.uninstallAgent = true;
                                    this.Status = AgentStatus.Stop;
                                }
                            }
                            break;
                        case AgentStatus.Normal:
                            // Healthy results return to 1-second ticks.
                            this.pingTask.Interval = 1000;
                            break;
                        case AgentStatus.Normal2:
                            this.pingTask.Interval = 1000;
                            break;
                    }

                    // Status must be set on line for non scan task and append is valid again.
                    this.Status = proxyStatus;

                    if (log.IsInfoEnabled)
                        log.InfoFormat("Current agent status is {0}", this.Status);
                }
                
                // The interval is divided by 1000 with integer division, so the logged time drops
                // any fraction of a second.
                if (log.IsInfoEnabled)
                    log.InfoFormat("Next ping will start on {0}", (DateTime.Now + new TimeSpan(
                        0, 0, pingTask.Interval / 1000)).ToString());
            }
            catch (System.Exception e)
            {
                // Any unexpected failure in a tick leaves the statuses as they are and retries
                // after one minute.
                this.pingTask.Interval = 60 * 1000;
                if (log.IsErrorEnabled)
                    log.Error("StatusMachine.PingTimerCallback() Error.", e);
            }
        }

        /// <summary>
        /// On the first error of a run it only records the start time. Once a run has lasted at
        /// least RestartOnNetworkErrorAfterMinutes, it writes a batch file into the bin folder that
        /// stops the agent's service and launches it. Each later error in the same run writes and
        /// launches the file again.
        /// </summary>
        private void DoRemedialAction()
        {
            if (networkErrorCounter == 1)
            {
                startTimeNetworkError = DateTime.Now;
                return;
            }

            // The duration of the current run, measured from the time recorded when the counter
            // was 1.
            TimeSpan timeSpan = DateTime.Now.Subtract(startTimeNetworkError);

            if (timeSpan.TotalMinutes < ApplianceConfig.Instance.RestartOnNetworkErrorAfterMinutes)
                return;

            string pathBase = Utility.GetBinFolder();
            string fileName = "stopagent.bat";
            string strPath = Path.Combine(pathBase, fileName);

            // An old file is deleted first because the content below is appended; a failed delete
            // is ignored, and the new lines are then appended to the old file.
            if (File.Exists(strPath))
            {
                try
                {
                    File.Delete(strPath);
                }
                catch (Exception) { }

            }

            // The batch holds a ping command with its output discarded, followed by NET STOP of
            // one of two service names chosen by the deploy type.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("PING 1.1.1.1 -n 1 -w 60000 >NUL");
            if(ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.agent)
                sb.AppendLine("NET STOP \"Windows Agent Service\" ");
            else
                sb.AppendLine("NET STOP \"Windows Software Probe Service\" ");

            File.AppendAllText(strPath, sb.ToString());
            log.ErrorFormat("Stopping agent after network error. Running batch file {0}.", strPath);

            try
            {
                // cmd.exe /C runs the file with its path quoted so that spaces in the bin folder
                // path work. The process runs hidden and is not waited on.
                String cmdPath = "/C \"" + strPath + "\"";
                System.Diagnostics.Process MyProcess = new System.Diagnostics.Process();

                // Start up
                System.Diagnostics.ProcessStartInfo MyProcessStartInfo =
                    new System.Diagnostics.ProcessStartInfo("cmd.exe", cmdPath);
                MyProcessStartInfo.UseShellExecute = false;
                MyProcessStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                MyProcessStartInfo.CreateNoWindow = true;
                MyProcess.StartInfo = MyProcessStartInfo;
                MyProcess.Start();
            }
            catch (Exception e)
            {
                // A launch failure is only logged; the next network error tries again.
                log.ErrorFormat("Couldn't run file {0}. {1}", strPath, e.Message);
            }
        }

        /// <summary>
        /// This method returns the value of the perference based on the
        /// provided ProxyType
        /// </summary>
        /// <param name="proxyType">
        /// ProxyType, if ProxyType is AssestDisco or InterfaceDisco the value from the
        /// disco config file is returned, otherwise the value from the 
        /// appliance config file is returned </param>
        /// <returns>
        /// Appliance ID to use for the given ProxyType
        /// </returns>
        public int GetApplianceId(ServerProxyType ProxyType)
        {
            // Any type other than the two discovery types, ScanTask included, uses the primary
            // appliance ID.
            if (ProxyType == ServerProxyType.AssestDisco)
                return DiscoveryConfig.Instance.AssetDiscoApplianceID;
            else if (ProxyType == ServerProxyType.InterfaceDisco)
                return DiscoveryConfig.Instance.InterfaceDiscoApplianceID;
            else
                return ApplianceConfig.Instance.ApplianceID;

        }

        /// <summary>
        /// Reads are not locked. Writes are serialized, gated by the busy window and Stop, logged,
        /// and reported to PerfMon.
        /// </summary>
        public AgentStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                lock (lockStatus)
                {
                    // Writing the current value is a no-op, and once the status is Stop no write
                    // changes it.
                    if (status != value && status != AgentStatus.Stop)
                    {
                        lock (lastServerBusyTimeLock)
                        {
                            // A Normal or Normal2 request is stored as Normal, or as ServerBusy
                            // while the busy window is still open, so Normal2 is never stored by
                            // this setter.
                            if (value == AgentStatus.Normal || value == AgentStatus.Normal2)
                            {
                                TimeSpan dif = DateTime.Now - Instance.lastServerBusyTime;
                                // Example: with ServerBusyWaitTime 30000 and the window begun 10 s
                                // ago, 10000 ms is not above 30000, so a Normal request stores
                                // ServerBusy.
                                if (dif.TotalMilliseconds > ApplianceConfig.Instance.ServerBusyWaitTime)
                                    this.status = AgentStatus.Normal;
                                else
                                {
                                    if (this.status != AgentStatus.ServerBusy)
                                        log.GlobalTrace("AgentStatus set to ServerBusy");
                                    this.status = AgentStatus.ServerBusy;
                                }
                            }
                            else
                            {
                                // A new busy window starts only when the previous one has expired,
                                // so repeated busy reports inside a window do not extend it. Each
                                // new window clears the confirmation flag so the next tick pings
                                // at once.
                                if (value == AgentStatus.ServerBusy)
                                {
                                    if ((DateTime.Now - Instance.lastServerBusyTime).TotalMilliseconds > ApplianceConfig.Instance.ServerBusyWaitTime)
                                    {
                                        Instance.lastServerBusyTime = DateTime.Now;
                                        this.serverBusyStatusConfirmed = false;
                                    }
                                }
                                this.status = value;
                            }
                        }
                        if (log.IsInfoEnabled)
                            log.InfoFormat("Set agent status to {0}", status);

                        // PerfMon receives the integer value of the stored status, which may
                        // differ from the requested value.
                        PerfMon.Instance.SetCurrentStatus((int)status);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Status, any new value is accepted; a change is logged and written under
        /// lockStatus2.
        /// </summary>
        public AgentStatus2 Status2
        {
            get
            {
                return status2;
            }
            set
            {
                lock (lockStatus2)
                {
                    if (status2 != value)
                    {
                        if (log.IsInfoEnabled)
                            log.InfoFormat("Changing Status2 from {0} to {1}", status2, value);
                        status2 = value;
                    }
                }
            }
        }


        /// <summary>
        /// This method will return the sessionID based on the given proxyType
        /// </summary>
        /// <param name="proxyType">ProxyType, if this parameter is
        /// AssestDisco or InterfaceDisco the matching discovery sessionID is
        /// returned, otherwise the agent sessionID is returned.  If no session
        /// is cached the method will attempt to get the sessionID from the
        /// server; if there is no session then the method will return -1.</param>
        /// <returns>
        /// Returns the SessionID for the given ProxyType.</returns>
        public int GetSessionId(ServerProxyType ProxyType)
        {
            // -1 is the no-session value. It is returned when an unexpected exception is swallowed
            // below, or when the scan-task hello yields no ID.
            int sessionId = -1;
            try
            {
                if (log.IsDebugEnabled)
                    log.Debug("StatusMachine.GetSessionId() : Begin");

                // Is the proxy just for AssetDiscoTask?
                AgentStatus tmpAgentStatus = AgentStatus.Normal;
                if (ProxyType == ServerProxyType.AssestDisco)
                {
                    // Fails fast while the channel is marked invalid, without a server call;
                    // recovery is left to the ping timer or to an XMPP session message.
                    if (Status2 == AgentStatus2.InvalidAssetSession || Status2 ==
                        AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                        throw new InvalidAssetDiscoveryOrInterfaceDiscoverySessionException(Status2);
                    lock (assetDiscoverySessionIDLock)
                    {
                        // With no valid cached ID a hello is sent, and its result is stored even
                        // when it fails. A success also clears the asset half of Status2.
                        if (this.AssetDiscoSessionID < 1)
                        {
                            int tmpSessionID = proxy.SessionHello(ProxyType, out tmpAgentStatus);

                            if (tmpSessionID > 0)
                            {
                                if (Status2 == AgentStatus2.InvalidAssetSession)
                                    Status2 = AgentStatus2.Normal;
                                else if (Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                                    Status2 = AgentStatus2.InvalidInterfaceSession;
                            }

                            this.AssetDiscoSessionID = tmpSessionID;
                        }
                        sessionId = this.AssetDiscoSessionID;
                        // Only exactly -1 counts as failure here; any other stored value is
                        // returned.
                        if (sessionId == -1)
                            throw new InvalidAssetDiscoveryOrInterfaceDiscoverySessionException(Status2);
                    }
                }
                else if (ProxyType == ServerProxyType.InterfaceDisco)
                {
                    if (Status2 == AgentStatus2.InvalidInterfaceSession || Status2 ==
                        AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                        throw new InvalidAssetDiscoveryOrInterfaceDiscoverySessionException(Status2);
                    lock (interfaceDiscoSessionIDLock)
                    {
                        if (this.InterfaceDiscoSessionID < 1)
                        {
                            int tmpSessionID = proxy.SessionHello(ProxyType, out tmpAgentStatus);

                            if (tmpSessionID > 0)
                            {
                                if (Status2 == AgentStatus2.InvalidInterfaceSession)
                                    Status2 = AgentStatus2.Normal;
                                else if (Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                                    Status2 = AgentStatus2.InvalidAssetSession;
                            }

                            this.InterfaceDiscoSessionID = tmpSessionID;
                        }
                        sessionId = this.InterfaceDiscoSessionID;
                        if (sessionId == -1)
                            throw new InvalidAssetDiscoveryOrInterfaceDiscoverySessionException(Status2);
                    }
                }
                else
                {
                    // Fails fast without a server call while the primary status is InvalidSession.
                    if (this.Status == AgentStatus.InvalidSession)
                        throw new InvalidSessionException();

                    lock (scanTaskSessionIDLock)
                    {
                        if (this.ScanTaskSessionId < 1)
                        {
                            int tmpSessionID = proxy.SessionHello(ProxyType, out tmpAgentStatus);

                            // The hello's status goes through the Status setter, so it is still
                            // subject to the busy-window and Stop rules.
                            this.Status = tmpAgentStatus;
                            this.ScanTaskSessionId = tmpSessionID;
                        }
                        sessionId = this.ScanTaskSessionId;
                    }
                    if (sessionId == -1)
                        throw new InvalidSessionException();
                }

            }
            catch (InvalidSessionException)
            {
                throw;
            }
            catch (InvalidAssetDiscoveryOrInterfaceDiscoverySessionException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (log.IsErrorEnabled)
                    log.Error("Failed to get session id", e);
            }
            finally
            {
                // A successful retrieval is logged even when it comes from the cache.
                if (sessionId != -1 && log.IsInfoEnabled)
                    log.InfoFormat("Retrieved Session ID : {0} for ServerProxyType: {1}", sessionId, ProxyType.ToString());

                if (log.IsDebugEnabled)
                    log.Debug("StatusMachine.GetSessionId() : End");
            }

            return sessionId;
        }

        /// <summary>
        /// Returns the persisted IDs without contacting the server; a type not listed returns -1.
        /// </summary>
        public int GetCachedSessionId(ServerProxyType ProxyType)
        {
            switch (ProxyType)
            {
                    case ServerProxyType.ScanTask:
                    return ScanTaskSessionId;
                case ServerProxyType.AssestDisco:
                    return AssetDiscoSessionID;

                case ServerProxyType.InterfaceDisco:
                    return InterfaceDiscoSessionID;

                default:
                    return -1;
            }

        }

        /// <summary>
        /// Setting -1 persists the cleared value and makes the next GetSessionId call send a hello;
        /// no event is raised because the value is not positive. Other types are ignored.
        /// </summary>
        public void ClearSessionId(ServerProxyType ProxyType)
        {
            switch (ProxyType)
            {
                case ServerProxyType.ScanTask:
                    this.ScanTaskSessionId = -1;
                    break;
                case ServerProxyType.AssestDisco:
                    this.AssetDiscoSessionID = -1;
                    break;
                   

                case ServerProxyType.InterfaceDisco:
                    this.InterfaceDiscoSessionID = -1;
                    break;
            }
        }

        public object ApplianceActionUpdateLock
        {
            get
            {
                return this.applianceActionUpdateLock;
            }
        }

        public object ScanTaskSessionIDLock
        {
            get
            {
                return this.scanTaskSessionIDLock;
            }
        }

        public object AssetDiscoverySessionIDLock
        {
            get
            {
                return this.assetDiscoverySessionIDLock;
            }
        }

        public object InterfaceDiscoSessionIDLock
        {
            get
            {
                return this.interfaceDiscoSessionIDLock;
            }
        }

        public object ApplianceUpgradeStatusSendLock
        {
            get
            {
                return this.applianceUpgradeStatusSendLock;
            }
        }

        #endregion

        #region Properties and Accessors

        /// <summary>
        /// Backed by ServerConfig.AgentSessionId rather than a field, so the value survives
        /// restarts.
        /// </summary>
        private int ScanTaskSessionId
        {
            get
            {
                int tmp;

                lock (scanTaskSessionIDLock)
                {
                    tmp = ServerConfig.Instance.AgentSessionId;
                }

                return tmp;
            }
            set
            {
                bool raise = false;

                lock (scanTaskSessionIDLock)
                {
                    // The config is saved only when the value actually changes.
                    if (ServerConfig.Instance.AgentSessionId != value)
                    {
                        ServerConfig.Instance.AgentSessionId = value;
                        ServerConfig.Instance.Save();
                        raise = true;
                    }

                }

                // The event is raised after the save and outside the lock, only for a changed
                // positive ID; handlers run synchronously on the thread that set it.
                if (value > 0)
                    if (raise && newSessionIdReceived != null)
                    {
                        if (log.IsDebugEnabled)
                            log.Debug("Raising event StatusMachine.NewSessionIdReceived");
                        newSessionIdReceived(this, ServerProxyType.ScanTask);
                    }
            }
        }

        /// <summary>
        /// Same persist-on-change and raise-on-positive scheme as ScanTaskSessionId, stored in
        /// ServerConfig.AssetDiscoSessionId.
        /// </summary>
        private int AssetDiscoSessionID
        {
            get
            {
                int tmp;

                lock (assetDiscoverySessionIDLock)
                {
                    tmp = ServerConfig.Instance.AssetDiscoSessionId;
                }

                return tmp;
            }
            set
            {
                bool raise = false;

                lock (assetDiscoverySessionIDLock)
                {
                    if (ServerConfig.Instance.AssetDiscoSessionId != value)
                    {
                        ServerConfig.Instance.AssetDiscoSessionId = value;
                        ServerConfig.Instance.Save();
                        raise = true;
                    }
                }
                if (value > 0)
                    if (raise && newSessionIdReceived != null)
                    {
                        newSessionIdReceived(this, ServerProxyType.AssestDisco);
                    }
            }
        }

        /// <summary>
        /// Same scheme again, stored in ServerConfig.InterDiscoSessionId.
        /// </summary>
        private int InterfaceDiscoSessionID
        {
            get
            {
                int tmp;

                lock (interfaceDiscoSessionIDLock)
                {
                    tmp = ServerConfig.Instance.InterDiscoSessionId;
                }

                return tmp;
            }
            set
            {
                bool raise = false;

                lock (interfaceDiscoSessionIDLock)
                {
                    if (ServerConfig.Instance.InterDiscoSessionId != value)
                    {
                        ServerConfig.Instance.InterDiscoSessionId = value;
                        ServerConfig.Instance.Save();
                        raise = true;
                    }
                }
                
                if (value > 0)
                    if (raise && newSessionIdReceived != null)
                    {
                        newSessionIdReceived(this, ServerProxyType.InterfaceDisco);
                    }
            }
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// This method will process any exceptions that are thrown during
        /// a serverProxy call, based on the error condition present, the
        /// method will set the agent status and return the appropriate 
        /// action.
        /// </summary>
        /// <param name="ProxyType">
        /// The ProxyType of the agent.</param>
        /// <param name="ex">
        /// The Exception thrown by the ServerProxy.</param>
        /// <returns>
        /// AgentStatus, the appropriate agent status based on the passed
        /// exception.</returns>
        public AgentStatus ProcessError(ServerProxyType ProxyType,
            Exception ex)
        {
            if (log.IsDebugEnabled)
                log.Debug("StatusMachine.processError: Begin.  Proxy Type: "
                    + ProxyType.ToString());

            // Types are compared with ==, so a subclass of one of the listed exceptions falls
            // through to the default handling.
            Type exType = ex.GetType();
            string exMsg = ex.Message;

            // The two session exceptions come from GetSessionId's fast-fail checks; they are only
            // logged, and the statuses are left unchanged.
            if (exType == typeof(InvalidSessionException))
            {
                if (log.IsInfoEnabled)
                    log.Info("StatusMachine.processError: InvalidSessionException caught");
            }
            else if (exType == typeof(InvalidAssetDiscoveryOrInterfaceDiscoverySessionException))
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("StatusMachine.processError: " +
                        "InvalidAssetDiscoveryOrInterfaceDiscoverySessionException " +
                        "caught: AgentStaus2={0}", ((InvalidAssetDiscoveryOrInterfaceDiscoverySessionException)ex).Status2);
            }
            else
            {
                if (log.IsErrorEnabled)
                    log.Error(ex, ex);

                if (exType == typeof(SoapException))
                {
                    // Message prefixes are checked in this order, and a SoapException matching
                    // none of them resets Status to Normal.
                    if (exMsg.StartsWith(SERVER_CODE_BUSY))
                        this.Status = AgentStatus.ServerBusy;
                    else if (exMsg.StartsWith(SERVER_CODE_BUSY_UPGRADE))
                        this.Status = AgentStatus.ServerUpgrading;
                    else if (exMsg.StartsWith(SERVER_CODE_GENERIC_ERROR))
                    {
                        // Returns Normal2 directly instead of Status, because the setter stores
                        // Normal2 as Normal or ServerBusy.
                        this.Status = AgentStatus.Normal2;
                        return AgentStatus.Normal2;
                    }
                    else if (exMsg.StartsWith(SERVER_CODE_INVALID_SESSION)
                        || exMsg.StartsWith(SERVER_CODE_INVALID_ASSET_DISCOVERY_SESSION)
                        || exMsg.Contains(SERVER_CODE_EXPIRED_SESSION))
                    {

                        // Clearing the cached ID for this channel makes the next GetSessionId send
                        // a new hello.
                        ClearSessionId(ProxyType);

                        if (ProxyType == ServerProxyType.ScanTask)
                            this.Status = AgentStatus.InvalidSession;
                        else if (ProxyType == ServerProxyType.AssestDisco)
                        {
                            // An invalid asset session is merged with an existing invalid
                            // interface session into the combined state; otherwise only the asset
                            // half is marked.
                            if (Status2 == AgentStatus2.InvalidInterfaceSession ||
                                Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                            {
                                Status2 = AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession;
                            }
                            else
                            {
                                Status2 = AgentStatus2.InvalidAssetSession;
                            }
                        }
                        else
                        {
                            if (Status2 == AgentStatus2.InvalidAssetSession ||
                                Status2 == AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession)
                            {
                                Status2 = AgentStatus2.InvalidAssetSessionAndInvalidInterfaceSession;
                            }
                            else
                            {
                                Status2 = AgentStatus2.InvalidInterfaceSession;
                            }
                        }
                    }
                    else if (exMsg.StartsWith(SERVER_CODE_INVALID_APPLIANCE))
                    {
                        if (log.IsInfoEnabled)
                            log.InfoFormat("StatusMachine.processError: Invalid Appliance");
                        // An invalid appliance on a discovery channel is recorded in Status2,
                        // leaving the primary Status untouched.
                        if (ProxyType == ServerProxyType.ScanTask)
                            this.Status = AgentStatus.InvalidAppliance;
                        else if (ProxyType == ServerProxyType.AssestDisco)
                            Status2 = AgentStatus2.InvalidAssetAppliance;
                        else
                            Status2 = AgentStatus2.InvalidInterfaceAppliance;
                    }
                    else
                        this.Status = AgentStatus.Normal;
                }
                else if (exType == typeof(System.Net.WebException))
                {
                    // The global trace is written only on the transition into NetworkError, not on
                    // every repeated failure.
                    if (this.Status != AgentStatus.NetworkError)
                    {
                        log.GlobalTrace("AgentStatus set to NetworkError.");
                        log.GlobalTrace(ex);
                    }
                    this.Status = AgentStatus.NetworkError;
                }
                else
                    this.Status = AgentStatus.Normal;
            }

            if (log.IsDebugEnabled)
                log.Debug("StatusMachine.processError: End");
            
            // Returns the stored status, which can differ from what was assigned because of the
            // busy window or Stop.
            return this.Status;
        }
        #endregion

        #region New Methods
        /// <summary>
        /// Becomes true once the invalid-appliance countdown in PingTimerCallback runs out; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool UninstallAgent
        {
            get { return this.uninstallAgent; }
        }
        #endregion

    }



    #endregion StatusMachine Class
}
