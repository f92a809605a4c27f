/*
 * Runs the agent's whole lifecycle: start() prepares local files and settings, starts the shared
 * singletons, builds the two task handlers on their thread pools, starts the polling timers and
 * maintenance services, and finally opens an IPC remoting channel, while stop() takes these down
 * again in three separately guarded blocks. Polling is timer driven: the server request timer
 * checks configuration, and the first config update on a managed device creates the remote
 * execution, work scheduler and data persistence timers. Once the XMPP client over HTTP binding
 * connects, the request and remote execution timers are switched off, and XMPP error or shutdown
 * events turn polling back on through the xmppEnabled and xmppChannelInitialized flags. On
 * endpoint agents, a delayed one-shot timer registers an AMT watchdog that is kept alive with
 * periodic heartbeats. The same timer syncs a key=value settings block held in AMT storage with
 * the local config objects.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication.SIS;
using dradaria.agent.framework.util;
using log4net;
using System.IO;
using System.Net;
using System.Threading;
using dradaria.agent.framework.rpc;
using System.Security.Principal;
using dradaria.agent.framework.xmpp;
using AutomationManager;
using PatchManager;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using dradaria.agent.framework.amt;
using dradaria.agent.framework.Threading;
using Microsoft.Win32;

namespace dradaria.agent.controller
{
    /// <summary>
    /// The constructor subscribes this instance to the HttpBindClient singleton's success, shutdown
    /// and error events, so each instance receives XMPP notifications. The instance fields hold
    /// everything start() builds and stop() later releases.
    /// </summary>
    public class AgentController
    {
        /// <summary>
        /// Static, so the nested AMT helper classes write through the same logger as the controller
        /// itself.
        /// </summary>
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentController)), null, null);
        /// <summary>
        /// Named after HttpBindClient, so the XMPP polling-switch warnings land in that component's
        /// log category rather than the controller's.
        /// </summary>
        private static AgentLog XmppLogger = new AgentLog(LogManager.GetLogger(typeof(HttpBindClient)), null, null);
        /// <summary>
        /// Assigned in InitRemotingService and unregistered in stop(); stop() skips the unregister
        /// while it is still null.
        /// </summary>
        private IpcServerChannel ipcChannel;
        // Task handler objects
        private TaskHandler mTaskHandler;
        /// <summary>
        /// Created in start() on remotetaskThreadPool. The remote execution timer calls UpdateTasks
        /// on it, the worker timer calls ProcessTasks, and it is shared with remoting clients
        /// through SharedObjects.
        /// </summary>
        private RemoteTaskHandler mRemoteTaskHandler;
        // Task Handler ThreadPool
        private NThreadPool taskThreadPool;
        /// <summary>
        /// Sized by ApplianceConfig.RemoteExecutionMaxThreads and closed in stop() after the server
        /// sessions have been quit.
        /// </summary>
        private NThreadPool remotetaskThreadPool;
        // Timers to control work and maintenance
        private TimerReplacement serverRequestTimer;
        /// <summary>
        /// Created only by InitiallizeTimers, so it is null until the first config update on a
        /// managed device. WatchRemoteExecutionComponents and RestorePollSettings check for that
        /// before touching it.
        /// </summary>
        private TimerReplacement remoteExecutionTimer;
        /// <summary>
        /// Created by InitiallizeTimers; its callback resets the interval from
        /// DataPersistenceConfig on each tick.
        /// </summary>
        private TimerReplacement dataPersistenceTimer;
        /// <summary>
        /// Created by InitiallizeTimers; its callback drives both task handlers and takes its next
        /// interval from ApplianceConfig.WorkScheduler.
        /// </summary>
        private TimerReplacement workSchedulerTimer;
        /// <summary>
        /// Guards both InitiallizeTimers and ShutdownTimers. While it is false, stop() disposes no
        /// timer at all, so the server request timer is only switched off by its own callback once
        /// it sees the Stopping status.
        /// </summary>
        private bool timerInitialized = false;
        /// <summary>
        /// Exists only when ApplianceConfig.SetupFileToDelete was set at start-up; disposed
        /// together with the other timers.
        /// </summary>
        private TimerReplacement DeleteSetupTimer;

		/// <summary>
		/// True while XMPP is active and normal polling is meant to be suspended. InitXmpp and
		/// DisableXMPPPollSettings set it; RestorePollSettings and a failed InitXmpp clear it.
		/// </summary>
		private bool xmppEnabled = false;
        /// <summary>
        /// Both this and xmppEnabled must be false before OnConfigUpdated or the remote execution
        /// callback call InitXmpp again. A flag left true therefore keeps XMPP from being retried.
        /// </summary>
        private bool xmppChannelInitialized = false;

        #region WatchDog
        /// <summary>
        /// One-shot timer, only on endpoint agents; its handler runs on a thread-pool thread 30
        /// seconds after start().
        /// </summary>
        private System.Timers.Timer AMTInitializeTimer = null;
        /// <summary>
        /// Created after a successful watchdog registration; each tick sends one heartbeat.
        /// </summary>
        private TimerReplacement AMTAgentPresenceTimer = null;
        /// <summary>
        /// Replaced with a new manager every time AMT_StartAgentPresence runs; the presence timer's
        /// handler uses whichever instance is current.
        /// </summary>
        private AMTAgentPresenceManager m_AMTAgentPresenceManager = null;
        /// <summary>
        /// Subclasses the watchdog web service proxy only to change how its HTTP requests are
        /// built; every SOAP call made through it goes through the override below.
        /// </summary>
        internal class NAAgentWatchdogLocalService : AgentWatchdogLocalService
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);
                // Turning off keep-alive closes the connection after each response, so each
                // registration or heartbeat opens a new connection to the local service.
                request.KeepAlive = false;
                return request;
            }
        }

        /// <summary>
        /// Call Intialize once and, if it returns true, call SendHeartBeat repeatedly. The session
        /// sequence number received at registration has to advance with every heartbeat, so the
        /// same instance must make all the calls.
        /// </summary>
        internal class AMTAgentPresenceManager
        {
            private NAAgentWatchdogLocalService m_AMTWDService;
            private Guid m_agentID;
            /// <summary>
            /// Filled by the registration call's out parameter and sent with every heartbeat.
            /// SendHeartBeat increments it after each call that returns, wrapping from
            /// UInt32.MaxValue to 0.
            /// </summary>
            private UInt32 SessionSequenceNumber;
            /// <summary>
            /// Heartbeat period returned by registration; the caller multiplies HeartBeat by 1000,
            /// so it is treated as seconds.
            /// </summary>
            private UInt16 AgentHeartBeat;

            public UInt16 HeartBeat
            {
                // Shortens the reported period by 20 so heartbeats go out before the watchdog
                // expects them. For example, an AgentHeartBeat of 120 gives 100, and the presence
                // timer then fires every 100000 ms.
                get { return (UInt16)(AgentHeartBeat - 20); }
            }
            /// <summary>
            /// Returns true only when registration reports status 0. Every failure, including an
            /// empty user name, a non-zero status or a WebException on the last retry, ends in the
            /// catch and comes back as false with the exception text in description. Description is
            /// assigned on every path.
            /// </summary>
            public bool Intialize(string host, string amtuser, string amtpasswd, out string description)
            {
                bool ret = false;
                try
                {
                    // The agent ID from AMTSupportConfig identifies this agent both at
                    // registration and in every heartbeat, sent as the Guid's byte array.
                    m_agentID = AMTSupportConfig.Instance.AgentID;

                    m_AMTWDService = new NAAgentWatchdogLocalService();
                    //I assume that the host is always "127.0.0.1"
                    m_AMTWDService.Url = "http://127.0.0.1:16992/AgentWatchdogLocalService";
                    // A named connection group keeps these requests on their own connections
                    // within the ServicePoint for that URL.
                    m_AMTWDService.ConnectionGroupName = "Localhost";
                    // Timeout is in milliseconds, so each SOAP call may take up to 6 seconds.
                    m_AMTWDService.Timeout = 1000 * 6;
                    // Credentials are built with an empty domain. They are set before the
                    // empty-user check, which runs only after the proxy object is fully
                    // configured.
                    m_AMTWDService.Credentials = new System.Net.NetworkCredential(amtuser, amtpasswd, "");

                    // The proxy comes from the same ServerProxy setting used for server traffic,
                    // even though the target is the local service.
                    m_AMTWDService.Proxy = ServerProxy.GetWebProxy();

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("AMTAgentPresenceManager, agentID is {0}", m_agentID.ToString());
                        Logger.DebugFormat("AMTAgentPresenceManager, url is {0}", m_AMTWDService.Url);
                    }
                    // Throwing here is caught by the outer catch, so the caller gets false and an
                    // "amtuser is empty" description rather than an exception.
                    if (string.IsNullOrEmpty(amtuser))
                    {
                        throw new Exception("amtuser is empty");
                    }

                    //After close port 16992, there will be WebException (Unable to connect to the remote server) occasionally. We need to retry a few times to avoid access fail
                    //The default max retries cannot be changed from the reset APIs. Therefore, I add a function to allow changing the max retries.
                    UInt16 max_retries = AMTSupportConfig.Instance.MaxSoapRetries;
                    // A configured value above 100 falls back to 0, which still makes exactly one
                    // attempt.
                    if (max_retries < 0 || max_retries > 100)
                        max_retries = 0;
                    UInt32 status = 0;
                    // Makes max_retries + 1 attempts. With 3, attempts run for i = 0..3 with a 100
                    // ms sleep after each of the first three WebExceptions, and the fourth is
                    // rethrown. Exceptions other than WebException are not retried and go straight
                    // to the outer catch.
                    for (int i = 0; i <= max_retries; i++)
                    {
                        try
                        {
                            // The out parameters write the sequence number and heartbeat period
                            // straight into the fields. The loop breaks on any returned status, so
                            // a non-zero status is not retried but is reported below.
                            status = m_AMTWDService.AgentWatchdogRegister(m_agentID.ToByteArray(), out SessionSequenceNumber, out AgentHeartBeat);  
                            break;
                        }
                        catch (System.Net.WebException ex)
                        {
                            if (i < max_retries)
                            {
                                System.Threading.Thread.Sleep(100);  //sleep a short while
                                continue;
                            }
                            else
                            {
                                // On the last attempt the WebException leaves the loop and becomes
                                // the description text in the outer catch.
                                throw (ex);
                            }
                        }
                    }

                    // Zero is the only success value; any other status is turned into its name by
                    // AMTConstants and reported through the thrown exception's text.
                    if (status == 0)
                    {
                        ret = true;
                        description = "AMT Agent Watchdog successfully registered.";
                    }
                    else
                    {
                        throw new Exception("RegisterWatchDog failed " + AMTConstants.ConvertStatusToString((AMTConstants.INTEL_PT_STATUS)status));
                    }

                }
                catch (Exception ex)
                {
                    description = "AMT Agent Presence exception: " + ex.ToString();
                }

                return ret;
            }

            /// <summary>
            /// Never throws: any failure is logged at error level and returned in description. The
            /// sequence number advances whenever the call returns, whatever its status, but not
            /// when the call itself throws. The description always ends with the number the next
            /// heartbeat will use.
            /// </summary>
            public void SendHeartBeat(out string description)
            {
                try
                {
                    UInt32 status = m_AMTWDService.AgentWatchdogHeartbeat(m_agentID.ToByteArray(), SessionSequenceNumber);

                    // Wraps instead of overflowing: after sending 4294967295 the next heartbeat
                    // uses 0.
                    if (SessionSequenceNumber == UInt32.MaxValue)
                    {
                        SessionSequenceNumber = 0;
                    }
                    else
                    {
                        SessionSequenceNumber = SessionSequenceNumber + 1;
                    }

                    // The number has already been advanced at this point, so a rejected heartbeat
                    // still moves the sequence forward.
                    if (status != 0)
                    {
                        throw new Exception("SendHeartBeat failed " + AMTConstants.ConvertStatusToString((AMTConstants.INTEL_PT_STATUS)status));
                    }
                    description = "SendHeartBeat succeeded.";
                }
                catch (Exception ex)
                {
                    description = "AMT Agent Presence Heartbeat failed. Ex: " + ex.ToString();
                    description += "The agentID is " + m_agentID.ToString();
                    Logger.Error(description);
                }
                // Runs on both the success and the failure path, so callers always see the number
                // the next heartbeat will carry.
                description += "The sequence number will be  " + SessionSequenceNumber.ToString();
            }
        }//end AMTAgentPresenceManager
        #endregion
        #region AMT 3PDS
        /// <summary>
        /// Keeps a key=value settings block in AMT storage in step with the local ServerConfig,
        /// ApplianceConfig and AMTSupportConfig. Check3PDSConfig is the only entry point; it opens
        /// the storage connection in amtSotrage, which CreateAMT3PDS then uses.
        /// </summary>
        internal class AMT3PDSManager
        {
            NAAmtStorageWrapper amtSotrage = null;
            /// <summary>
            /// Block name used both to find the block among the agent's own blocks and to allocate
            /// it when none exist.
            /// </summary>
            string blockName = "Agent Config Data";
            /// <summary>
            /// Reads the connection settings, validates them, connects to local storage and lists
            /// this application's blocks. With no blocks it creates and fills a new one. Otherwise
            /// it finds the named block, lets ValidateConfig pull settings from it, and overwrites
            /// the block when the local SaveTo3PDS flag is still set. The outcome is reported only
            /// through description.
            /// </summary>
            public void Check3PDSConfig(out string description)
            {
                description = "";

                string amtuser = CredentialsConfig.Instance.AMTUserName;
                string amtpasswd = CredentialsConfig.Instance.AMTPassword;

                string enterprise = AMTSupportConfig.Instance.EnterpriseName;
                string vendor = AMTSupportConfig.Instance.VendorName;
                string application = AMTSupportConfig.Instance.AppName;
                // Read before the block is checked; ValidateConfig receives it by ref and clears
                // it when the block's own sync flag wins.
                bool saveTo3PDS = AMTSupportConfig.Instance.SaveTo3PDS;

                if(Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("AMT_Check3PDSConfig(), connect enterprise is: {0}", enterprise);
                    Logger.DebugFormat("AMT_Check3PDSConfig(), connect vendor is: {0}", vendor);
                    Logger.DebugFormat("AMT_Check3PDSConfig(), connect app is: {0}", application);
                    Logger.DebugFormat("AMT_Check3PDSConfig(), connect user is: {0}", amtuser);
                }

                // Each empty setting returns early with its own description, so no storage
                // connection is attempted until all five values are present.
                if (string.IsNullOrEmpty(enterprise) )
                {
                    description = "The Enterprise is empty, check the config file.";
                    return;
                }
                if(string.IsNullOrEmpty(vendor))
                {
                    description = "The Vendor is empty, check the config file.";
                    return;
                }

                if(string.IsNullOrEmpty(application))
                {
                    description = "The Application is empty, check the config file.";
                    return;
                }

                if (string.IsNullOrEmpty(amtuser))
                {
                    description = "The AMT user name is empty.";
                    return;
                }

                if (string.IsNullOrEmpty(amtpasswd))
                {
                    description = "The AMT password is empty.";
                    return;
                }

                try
                {
                    // Connects to the loopback address with an empty Guid and the AMT credentials.
                    // Any exception from here on is turned into a failure description by the catch
                    // below.
                    amtSotrage = new NAAmtStorageWrapper(enterprise, vendor, application, System.Guid.Empty, "127.0.0.1", amtuser, amtpasswd, null);
                    NAAmtStorageWrapper.AmtStorageStatus status = amtSotrage.Connect();
                    // A non-OK connection status is thrown, so the failure surfaces as the
                    // "Check3PDSConfig failed" description rather than an exception to the caller.
                    if (status != NAAmtStorageWrapper.AmtStorageStatus.AMT_STG_ST__OK)
                    {
                        string err = "Connection to local AMT failed, the error is: " + status.ToString();
                        throw new Exception(err);
                    }

                    // Lists only blocks this application owns; their names are then compared
                    // against blockName.
                    AmtStorageBlock[] blocks = amtSotrage.GetOwnBlockList();
                    AmtStorageBlock blockHandle = null;

                    if(Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("the blocks count is {0}", blocks.Length);
                    }
                    // No blocks at all means first use: the block is created and filled with the
                    // current local settings, and ValidateConfig is not run on it.
                    if (blocks.Length == 0)
                    {
                        blockHandle = CreateAMT3PDS();
                    }
                    else
                    {
                        bool found = false;
                        foreach (AmtStorageBlock block in blocks)
                        {
                            // CompareTo returns 0 only for equal strings under the current
                            // culture's comparison; the first matching block is used.
                            if (block.Name.CompareTo(blockName) == 0)
                            {
                                found = true;
                                blockHandle = block;
                                break;
                            }
                        }
                        // If the application owns other blocks but none with this name, the method
                        // fails rather than allocating a new one.
                        if (!found)
                        {
                            string errMsg = "Can not find the block with name " + blockName;
                            throw new Exception(errMsg);
                        }

                        //validate the config
                        ValidateConfig(blockHandle, ref saveTo3PDS);

                        // Overwrites only when the local flag is still set after ValidateConfig. A
                        // block that asked to sync to local settings clears the flag first, so its
                        // contents are not overwritten in the same pass.
                        if(saveTo3PDS)
                        {
                            //overwrite the config data
                            WriteConfigToBlock(blockHandle);
                        }
                    }

                    if(Logger.IsDebugEnabled)
                    {
                        // Debug-only dump of whichever block was found or created.
                        Dump3PDSConfigData(blockHandle);
                    }

                    // Disposed only after a successful pass; the success description below is also
                    // set only when nothing threw.
                    amtSotrage.Dispose();
                }
                catch (Exception ex)
                {
                    description = "AMT3PDSManager::Check3PDSConfig failed. " + ex.Message;
                    return;
                }
                description = "AMT3PDSManager::Check3PDSConfig succeeded";
            }

            /// <summary>
            /// Allocates a 4096-byte block, creates a read/write permission group on it, adds one
            /// member to that group and writes the current settings. Any non-OK status throws to
            /// Check3PDSConfig's catch.
            /// </summary>
            AmtStorageBlock CreateAMT3PDS()
            {
                if(Logger.IsDebugEnabled)
                {
                    Logger.Debug("CreateAMT3PDS start");
                }

                AmtStorageBlock blockHandle;
                // The serialized settings plus their one-byte end marker have to fit within this
                // 4096-byte size.
                NAAmtStorageWrapper.AmtStorageStatus status = amtSotrage.AllocateBlock(blockName, 4096, out blockHandle);
                if (status != NAAmtStorageWrapper.AmtStorageStatus.AMT_STG_ST__OK)
                {
                    string err = "AMT3PDSManager:CreateAMT3PDS failed to alloc block, the error is " + status.ToString();
                    throw new Exception(err);
                }

                NAAmtStorageWrapper.AmtStoragePermissionsGroup storageGroup;
                // The group is attached to the block's handle; the out storageGroup value is what
                // the next call adds its member to.
                status = amtSotrage.AddPermissionGroup(blockHandle.Handle, NAAmtStorageWrapper.AmtStorageGroupPermission.AMT_STG_GP_READ_WRITE, "Read & Write", out storageGroup);
                if (status != NAAmtStorageWrapper.AmtStorageStatus.AMT_STG_ST__OK)
                {
                    string err = "AMT3PDSManager:AddPermissionGroup failed, the error is " + status.ToString();
                    throw new Exception(err);
                }

                status = amtSotrage.AddPermissionsGroupMembers(blockHandle.Handle, storageGroup, new UInt32[] {0xfffffff1}); //application group
                if (status != NAAmtStorageWrapper.AmtStorageStatus.AMT_STG_ST__OK)
                {
                    string err = "AMT3PDSManager:AddPermissionsGroupMembers failed, the error is " + status.ToString();
                    throw new Exception(err);
                }

                // A newly created block starts out holding the current local settings, with the
                // sync flag false.
                WriteConfigToBlock(blockHandle);

                if(Logger.IsDebugEnabled)
                {
                    Logger.Debug("CreateAMT3PDS end");
                }
                return blockHandle;
            }

            /// <summary>
            /// Clears and saves the local SaveTo3PDS flag before writing, so later starts do not
            /// rewrite the block unless the flag is set again. It then serializes selected settings
            /// as key=value lines, one per setting, and writes them with a trailing 0xFF marker.
            /// </summary>
            void WriteConfigToBlock(AmtStorageBlock blockHandle)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("WriteConfigToBlock starts");
                }

                //set the flag to false
                AMTSupportConfig.Instance.SaveTo3PDS = false;
                // Saved immediately, before the block write, so the local flag is already cleared
                // even if WriteBlock throws.
                AMTSupportConfig.Instance.Save();

                // This must stay the first line because ValidateConfig reads only lines[0] to
                // decide whether to sync. Writing false here means a block this method wrote never
                // pushes its settings back.
                string config_data = "SyncToLocalConfig=false\n";  //set the flag
                config_data += "LogLevel=";
                config_data += ApplianceConfig.Instance.LogLevel.ToString();
                config_data += "\n";
                config_data += "LogLevelReadOnly=";
                config_data += ApplianceConfig.Instance.LogLevelReadOnly.ToString();
                config_data += "\n";
                config_data += "ApplianceID=";
                config_data += ApplianceConfig.Instance.ApplianceID.ToString();
                config_data += "\n";
                config_data += "ServerReadOnly=";
                config_data += ServerConfig.Instance.ReadOnly.ToString();
                config_data += "\n";
                config_data += "ServerIP=";
                config_data += ServerConfig.Instance.ServerIP.ToString();
                config_data += "\n";
                config_data += "BackupServerIP=";
                config_data += ServerConfig.Instance.BackupServerIP.ToString();
                config_data += "\n";
                config_data += "Port=";
                config_data += ServerConfig.Instance.Port.ToString();
                config_data += "\n";
                config_data += "Protocol=";
                config_data += ServerConfig.Instance.Protocol.ToString();
                config_data += "\n";
                // Proxy is written only when it is set, so the key can be missing. ValidateConfig
                // then simply leaves the local Proxy unchanged.
                if (!string.IsNullOrEmpty(ServerConfig.Instance.Proxy))
                {
                    config_data += "Proxy=";
                    config_data += ServerConfig.Instance.Proxy.ToString();
                    config_data += "\n";
                }
                config_data += "Timeout=";
                config_data += ServerConfig.Instance.Timeout.ToString();
                config_data += "\n";
                config_data += "WaitUninstallOrphanReadOnly=";
                config_data += ApplianceConfig.Instance.WaitUninstallOrphanReadOnly.ToString();
                config_data += "\n";
                config_data += "WaitUninstallOrphanSecs=";
                config_data += ApplianceConfig.Instance.WaitUninstallOrphanSecs.ToString();
                config_data += "\n";
                config_data += "WaitUninstallOrphanCheckIntervalSecs=";
                config_data += ApplianceConfig.Instance.WaitUninstallOrphanCheckIntervalSecs.ToString();
                config_data += "\n";

                // One byte per character plus one for the end marker. For example, "a=1\n" is 4
                // characters and yields 5 bytes, the last being 0xFF.
                byte[] data = new byte[config_data.Length + 1];
                int i = 0;
                for ( i = 0 ; i < config_data.Length; i++ )
                {
                    // The cast keeps only the low 8 bits of each UTF-16 character, so only
                    // characters up to U+00FF survive the round trip unchanged.
                    data[i] = (byte)config_data[i];
                }
                data[data.Length-1] = 0xff;  //add the end of data

                if(Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("WriteConfigToBlock the config data is {0}", config_data);
                    Logger.DebugFormat("WriteConfigToBlock the config data length is {0}, with head and tail {1}", config_data.Length, data.Length);
                }

                // Replaces the block contents with the marker-terminated bytes.
                blockHandle.WriteBlock(data);
            }

            /// <summary>
            /// Reads the block up to its 0xFF marker and splits it into lines. It acts only when
            /// the first line's value parses as true: the known keys are then copied into
            /// ServerConfig and ApplianceConfig, both are saved, the local and ref SaveTo3PDS flags
            /// are cleared, and the block is rewritten with its flag set to false. Otherwise
            /// nothing changes and saveTo3PDS keeps the caller's value.
            /// </summary>
            void ValidateConfig(AmtStorageBlock blockHandle, ref bool saveTo3PDS)
            {
                //Check the config in 3PDS, if this flag is not set, overwrite the old config to 3PDS. if this flag is set to USE 3PDS, use config read from 3PDS.
                byte[] data = blockHandle.ReadBlock();
                // Built by widening each byte to a char, which mirrors the narrowing in
                // WriteConfigToBlock.
                string config_data = "";
                int i = 0;
                // Stops at the first 0xFF; bytes after the marker, such as leftover space in the
                // block, are ignored.
                for (i = 0; i < data.Length; i++)
                {
                    if (data[i] == 0xff)
                        break;
                    config_data += (char)data[i];
                }

                if(Logger.IsDebugEnabled)
                {
                    Logger.Debug("The config data to sync to local config is: " + config_data);
                }

                // RemoveEmptyEntries drops blank lines. If the block holds no text, lines[0]
                // throws, and a first line such as "SyncToLocalConfig=" leaves items with one
                // entry, so items[1] throws. Check3PDSConfig reports either case as a failure.
                string[] lines = config_data.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string[] items = lines[0].Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);  //sync config flag is always the 1st entry
                bool sync = false;
                // TryParse accepts "true" or "false" in any letter case and leaves sync false for
                // anything else. For example, "SyncToLocalConfig=True" turns sync on, while "yes"
                // does not.
                if (string.IsNullOrEmpty(items[1]))
                    sync = false;
                else
                    bool.TryParse(items[1], out sync);
                if (sync)
                {
                    // Clearing the ref flag stops Check3PDSConfig from overwriting a block whose
                    // settings have just been adopted.
                    saveTo3PDS = false;

                    // Saved before the keys are applied, so the local flag stays cleared even if a
                    // later parse throws.
                    AMTSupportConfig.Instance.SaveTo3PDS = false;
                    AMTSupportConfig.Instance.Save();

                    foreach (string line in lines)
                    {
                        if(Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("configdata is {0}", line);
                        }
                        // Splitting on every '=' with RemoveEmptyEntries means a line must contain
                        // exactly one non-empty key and value. "Port=443" is applied, while
                        // "Proxy=a=b" or "Port=" are skipped by the length check below.
                        items = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length != 2)
                        {
                            continue;
                        }
                        // Keys are matched exactly and case-sensitively. int.Parse and bool.Parse
                        // throw on malformed values, which ends the loop before the Save calls
                        // below; the exception reaches Check3PDSConfig as a failure, and settings
                        // assigned so far stay in memory unsaved.
                        switch (items[0])
                        {
                            // The flag line has already been handled above, so it is skipped here.
                            case "SyncToLocalConfig":
                                break;
                            case "LogLevel":
                                ApplianceConfig.Instance.LogLevel = int.Parse(items[1]);
                                break;
                            case "LogLevelReadOnly":
                                ApplianceConfig.Instance.LogLevelReadOnly = bool.Parse(items[1]);
                                break;
                            case "ApplianceID":
                                ApplianceConfig.Instance.ApplianceID = int.Parse(items[1]);
                                break;
                            case "ServerReadOnly":
                                ServerConfig.Instance.ReadOnly = bool.Parse(items[1]);
                                break;
                            case "ServerIP":
                                ServerConfig.Instance.ServerIP = items[1];
                                break;
                            case "BackupServerIP":
                                ServerConfig.Instance.BackupServerIP = items[1];
                                break;
                            case "Port":
                                ServerConfig.Instance.Port = int.Parse(items[1]);
                                break;
                            case "Protocol":
                                ServerConfig.Instance.Protocol = items[1];
                                break;
                            case "Proxy":
                                ServerConfig.Instance.Proxy = items[1];
                                break;
                            case "ServerTimeout":
                                ServerConfig.Instance.Timeout = int.Parse(items[1]);
                                break;
                            case "WaitUninstallOrphanReadOnly":
                                ApplianceConfig.Instance.WaitUninstallOrphanReadOnly = bool.Parse(items[1]);
                                break;
                            case "WaitUninstallOrphanSecs":
                                ApplianceConfig.Instance.WaitUninstallOrphanSecs = int.Parse(items[1]);
                                break;
                            case "WaitUninstallOrphanCheckIntervalSecs":
                                ApplianceConfig.Instance.WaitUninstallOrphanCheckIntervalSecs = int.Parse(items[1]);
                                break;
                            // Unknown keys are only logged at debug level and otherwise ignored.
                            default:
                                if(Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("ValidateConfig: Undifined config data. {0}/{1}",items[0],items[1]);
                                }
                                break;
                        }
                    }

                    // Both config objects are saved once, after every line has been applied.
                    ServerConfig.Instance.Save();
                    ApplianceConfig.Instance.Save();

                    //uncheck the flag in 3pds
                    int index = config_data.IndexOf("SyncToLocalConfig");
                    // The flag is expected on the first line. For
                    // "SyncToLocalConfig=true\nLogLevel=3\n", index is 0 and the '\n' is at 22, so
                    // Remove(0, 22) leaves "\nLogLevel=3\n". Prefixing "SyncToLocalConfig=false"
                    // then gives "SyncToLocalConfig=false\nLogLevel=3\n".
                    if (-1 != index)
                    {
                        int nLineEnd = config_data.IndexOf('\n',index);
                        config_data = config_data.Remove(index,nLineEnd);
                    }
                    config_data = "SyncToLocalConfig=false" + config_data;
                    {
                        // Re-encodes with the same one-byte-per-char scheme and 0xFF marker that
                        // WriteConfigToBlock uses, so the rewritten block reads back the same way.
                        byte[] updata = new byte[config_data.Length +1 ];
                        for (int j = 0; j < config_data.Length; j++)
                        {
                            updata[j] = (byte)config_data[j];
                        }
                        updata[updata.Length - 1] = 0xff;
                        blockHandle.WriteBlock(updata);
                    }
                }
            }

            void Dump3PDSConfigData(AmtStorageBlock blockHandle)
            {
            	if(blockHandle == null && Logger.IsDebugEnabled)
                {
                    Logger.Debug("The block is null");
                }
                // Check3PDSConfig calls this only when debug logging is on; it reads the block
                // afresh rather than reusing earlier data.
                byte[] data = blockHandle.ReadBlock();
                Logger.Debug("The 3PDS data is:");
                // Logs the first raw byte as a decimal number before the decoded lines.
                Logger.Debug(data[0].ToString());
                //to make the debug info more readable, split the lines.
                string allcnotent = "";
                int i = 0;
                // Uses the same stop-at-0xFF decoding as ValidateConfig, then logs each non-empty
                // line separately.
                for (i = 0; i < data.Length; i++)
                {
                    if (data[i] == 0xff)
                        break;
                    allcnotent += (char)data[i];
                }
                string[] lines = allcnotent.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    Logger.Debug(line);
                }
            }
        }//end AMT3PDSManager
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public AgentController()
        {
            // Attached before start() can call InitXmpp, so the first success, shutdown or error
            // raised by the client already reaches this instance.
            HttpBindClient.Instance.XmppSuccess += new HttpBindClient.XmppSuccessHandler(OnXmppSuccess);
            HttpBindClient.Instance.XmppShutdown += new HttpBindClient.XmppShutdownHandler(OnXmppShutdown);
            HttpBindClient.Instance.XmppError += new HttpBindClient.XmppErrorHandler(OnXmppError);
        }

        #region Destructor
        /// <summary>
        /// Destructor
        /// </summary>
        ~AgentController()
        {
            //Watch out for this
            HttpBindClient.Instance.XmppSuccess -= new HttpBindClient.XmppSuccessHandler(OnXmppSuccess);
            // Removing with newly created delegates works because delegate equality compares the
            // target object and the method, so these match the delegates added in the constructor.
            HttpBindClient.Instance.XmppShutdown -= new HttpBindClient.XmppShutdownHandler(OnXmppShutdown);
            HttpBindClient.Instance.XmppError -= new HttpBindClient.XmppErrorHandler(OnXmppError);
        }
        #endregion

        #region Start Initialization
        /// <summary>
        /// Start this Server/Agent
        ///
        /// This function initializes communication with the NC Server (SIS Client).
        /// All tasks are initialized.
        /// The IPC remoting channel is registered and starts listening.
        /// </summary>
        public void start()
        {
            // Hook the oAppDomain for unexpected exceptions and force
            // process to terminate in an ordered fashion
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Runs first so that endpoint settings taken from the connection string are in
            // ServerConfig before any component starts talking to the server.
            VerifyEndpoint();

            // On a newly deployed appliance, the tunnel_setup.cfg file needs to be deleted so that
            // the tunneling client will write the updated version.
            try
            {
                // The file sits in the parent of the executable's directory. Failures here are
                // logged and do not stop start-up.
                DirectoryInfo currentDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                // String.Format with a backslash builds the Windows path directly rather than
                // using Path.Combine.
                string fileToDelete = String.Format("{0}\\tunnel_setup.cfg", currentDirectory.Parent.FullName);

                if (File.Exists(fileToDelete))
                {
                    File.Delete(fileToDelete);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed to delete tunnel_setup.cfg file: " + ex.Message);
                }
            }

            try
            {
                // The second file lives under the parent's config folder and is created only when
                // missing, so an existing file keeps its contents.
                DirectoryInfo currentDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                string tunnelConfigFile = String.Format("{0}\\config\\tunnel_setup.cfg", currentDirectory.Parent.FullName);	//AgentJava/config/tunnel_setup.cfg

                // If the config folder itself does not exist, the StreamWriter constructor throws;
                // this is logged by the catch and start-up continues.
                if (!File.Exists(tunnelConfigFile))
                {
                    // The tunnel config file contains the following lines:
                    // enabled=true
                    // update=true
                    // forward=true
                    string[] configFileContents = new string[] { "true", "true", "true" };

                    // The using block flushes and closes the writer, so the three lines are on
                    // disk before the method moves on.
                    using (StreamWriter outputFile = new StreamWriter(tunnelConfigFile))
                    {
                        foreach (string line in configFileContents)
                        {
                            outputFile.WriteLine(line);
                        }
                    }
                }
                else
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info(tunnelConfigFile + " exists.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed writing tunnelConfigFile: " + ex.Message);
                }
            }


            // Done before the other components start. The marker-file check inside keeps a crash
            // during counter setup from repeating on every start.
            InitializeInternalPerformanceCounters();

            // The logger is handed over before Start so CriticalThreads reports through the
            // controller's log from its first message.
            CriticalThreads.Instance.Logger = Logger;
            CriticalThreads.Instance.Start();

            // The status machine starts before both server clients, so its Status is available to
            // everything started afterwards.
            StatusMachine.Instance.Start();
            SISClient.Instance.Start();
            dradaria.agent.framework.Communication.SIS.ThirdPartySISClient.Instance.Start();

            // Session IDs that arrive over XMPP are passed to the status machine's handler.
            HttpBindClient.Instance.NewSessionIdReceived += new NewSessionIdReceivedOverXMPPEventHandler(StatusMachine.Instance.NewSessionIdReceivedOverXMPP);

            // Start a thread per work unit
            taskThreadPool = new NThreadPool(ApplianceConfig.Instance.MaxThreads, "ScanTaskThreadPool");
            // The scan task handler gets a pool sized by ApplianceConfig.MaxThreads.
            mTaskHandler = new TaskHandler(taskThreadPool);

            //subscribe for config update changes
            mTaskHandler.ConfigUpdated += new TaskHandler.ConfigUpdatedEventHandler(OnConfigUpdated);

            // ConfigUpdated is attached before Start, so even the first config update reaches
            // OnConfigUpdated, which is where the periodic timers are first created.
            try
            {
                mTaskHandler.Start();
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed starting the TaskHandler: " + ex);
                }
                // The rethrow aborts start(): nothing after this runs, including the request timer
                // and the remoting channel.
                throw;
            }

            // Prevent Compression; Log Activation is not ready for it yet
            ServerConfig.Instance.Compress = false;

            // Start a thread per worker
            remotetaskThreadPool = new NThreadPool(ApplianceConfig.Instance.RemoteExecutionMaxThreads, "RemoteTaskThreadPool");
            // Remote execution tasks run on their own pool, sized separately, so they do not
            // compete with scan tasks for threads.
            mRemoteTaskHandler = new RemoteTaskHandler(remotetaskThreadPool);

            try
            {
                mRemoteTaskHandler.Start();
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed starting the RemoteTaskHandler: " + ex);
                }
                // A failure here also aborts start() after the scan handler has already started.
                throw;
            }


            // The appliance config is force-fetched after the patch approvals check and before the
            // timers below are started.
            CheckConfigAdapter checkConfigAdapter = CheckConfigAdapter.Instance;

            PatchManager.PatchManager patchManagerInstance = PatchManager.PatchManager.Instance;

            // May start a background refresh of patch approvals; start() does not wait for it.
            RecreatePatchApprovalsFile();

            // Check Check for new Config Download
            checkConfigAdapter.ForceGetConfig(CheckConfigAdapter.ConfigType.Appliance);


            // Timer for deleting setup file
            // This is required for Legacy agents that were deployed from an installation package to a device
            // and then adopted/migrated to WSP. The SetupFileToDelete flag is not set in the appliance.config,
            // therefore this code block doesn't execute.
            if (!string.IsNullOrEmpty(ApplianceConfig.Instance.SetupFileToDelete))
            {
                // The setup file is deleted later by a repeating timer rather than here, so failed
                // attempts can be retried.
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Setup file needs to be deleted: setting up timer");
                }
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Setup file is located at: " + ApplianceConfig.Instance.SetupFileToDelete);
                }

                // Interval is in milliseconds: the first attempt happens 15 seconds after start.
                // The handler disables the timer and turns it back on only when the delete throws.
                DeleteSetupTimer = new TimerReplacement("Delete Setup", Logger, 15000);
                DeleteSetupTimer.AutoReset = true;
                DeleteSetupTimer.Elapsed += DeleteSetupTimer_Elapsed;
                DeleteSetupTimer.Enabled = true;
            }

            // Paired with IMRClose at the end of stop().
            IDERWrapper.IMRInitialize();

            // Start the One-Time Timer for Requests
            serverRequestTimer = new TimerReplacement("Server Request", Logger, 10000); //start this up quickly...
            // The first poll comes 10 seconds after start; the callback then sets the interval
            // from ApplianceConfig.ServerPoll.
            serverRequestTimer.AutoReset = true;
            serverRequestTimer.Elapsed += new IntervalElapsedEventHandler(ServerRequestTimerCallback);

            // This timer runs on managed and unmanaged devices alike; the other polling timers
            // only exist once OnConfigUpdated sees a managed device.
            serverRequestTimer.Enabled = true;

            #region watchdog
            // AMT work is scheduled only for the EndpointAgent deploy type.
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.EndpointAgent)
            {
                // AutoReset is false, so it fires once. Setting Interval after Enabled restarts
                // the countdown at 30 seconds, and the handler is attached well before that
                // elapses.
                AMTInitializeTimer = new System.Timers.Timer();
                AMTInitializeTimer.AutoReset = false;
                AMTInitializeTimer.Enabled = true;
                AMTInitializeTimer.Interval = 30 * 1000;
                AMTInitializeTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.AMTInitializeTimer_Elapsed);
            }
            #endregion

            // Remote control starts here only on managed devices; WatchRemoteExecutionComponents
            // starts it later if the device becomes managed.
            if (ApplianceConfig.Instance.IsManaged)
            {
                RemoteControl.RemoteControlMainentance.Instance.Start();
            }

            // Started regardless of the managed state.
            EndpointSecurity.EndpointSecurityMaintenance.Instance.Start();

            try
            {
                ManagementTaskMaintenance manmt = ManagementTaskMaintenance.Instance; // create instance on main thread to handle WMI initialization
                // Start runs on a separate thread so start() does not wait for it. A new Thread is
                // a foreground thread by default.
                System.Threading.Thread manmtthread = new System.Threading.Thread(manmt.Start);
                manmtthread.Start();
            }
            catch (Exception exception)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR Failed to start management task maintenance thread. Error: {0}", exception.Message);
                }
            }

            // Both maintenance singletons are started on the calling thread.
            dradaria.agent.IntegratedBackupMaintenance.IntegratedBackupMaint.Instance.Start();
            dradaria.agent.Reboot.RebootManager.Instance.Start();

            // Done last so that SharedObjects holds the created handlers and pools before any IPC
            // client can call in.
            InitRemotingService();
        }
        #endregion

        private void InitializeInternalPerformanceCounters()
        {
            try
            {
                // A marker file guards counter setup: it exists only while PerfMon.Init is
                // running. If Init throws, the using block closes the handle and the jump to the
                // catch skips the delete. The file then remains, and the next start turns
                // UsePerfMon off, saves the setting and removes the file without calling Init
                // again.
                if (ApplianceConfig.Instance.UsePerfMon)
                {
                    string perfTestFile = Path.Combine(Utility.GetTempFolder(), "usePerfTest.txt");
                    // Finding the marker means an earlier Init never completed, so counters stay
                    // disabled from now on.
                    if (File.Exists(perfTestFile))
                    {
                        ApplianceConfig.Instance.UsePerfMon = false;
                        ApplianceConfig.Instance.Save();
                        File.Delete(perfTestFile);
                        return;
                    }
                    //DONT PUT ANYTHING BETWEEN HERE...
                    using (File.Create(perfTestFile))
                    {
                        // The file handle stays open during Init and is closed when the using
                        // block ends, just before the delete.
                        PerfMon.Instance.Init();
                    }
                    File.Delete(perfTestFile);
                    //AND HERE.. messes up if theres a context switch while crating instance and deleting the tempTestFile
                }
            }
            catch (Exception e)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("InitializeInternalPerforanceCounters: exception caught: " + e.Message);
                }
            }
        }

        private void DeletePatchMetaData()
        {
            // Deletes only top-level files in the metadata directory, not subfolders. The first
            // failing delete ends the loop and is traced.
            if (Directory.Exists(framework.PatchManagement.Managers.Mngr.PatchMetadataDir))
            {
                try
                {
                    // The file count is traced before anything is deleted.
                    string[] oldPatchFiles = Directory.GetFiles(framework.PatchManagement.Managers.Mngr.PatchMetadataDir);
                    Logger.GlobalTraceFormat("AgentController:Deleting Patch MetaData {0} file(s).", oldPatchFiles.Length);
                    foreach (string toDelete in oldPatchFiles)
                    {
                        File.Delete(toDelete);
                    }
                }
                catch (Exception e)
                {
                    Logger.GlobalTraceFormat("AgentController:Deleting Patch MetaData files failed with error:{0}", e);
                }
            }
        }
        private void DeletePatchThis()
        {
            // Both copies of the executable are removed only when PatchThisDir exists, even the
            // one in PatchManagementDir.
            if (Directory.Exists(framework.PatchManagement.Managers.Mngr.PatchThisDir))
            {
                try
                {
                    string zipPatchThis = Path.Combine(framework.PatchManagement.Managers.Mngr.PatchThisDir, "ThirdPartyPatch.exe");
                    string zipPatchManagement = Path.Combine(framework.PatchManagement.Managers.Mngr.PatchManagementDir, "ThirdPartyPatch.exe");
                    Logger.GlobalTraceFormat("AgentController:Deleting PatchThis Zip:{0}", zipPatchThis);
                    // Each path is checked before deleting, so a missing file is not an error.
                    if (File.Exists(zipPatchThis))
                    {
                        File.Delete(zipPatchThis);
                    }
                    Logger.GlobalTraceFormat("AgentController:Deleting PatchThis Zip:{0}", zipPatchManagement);
                    if (File.Exists(zipPatchManagement))
                    {
                        File.Delete(zipPatchManagement);
                    }
                }
                catch (Exception e)
                {
                    Logger.GlobalTraceFormat("AgentController:Deleting PatchThis Dir failed with error:{0}", e);
                }
            }
        }

        private void RecreatePatchApprovalsFile()
        {
            try
            {
                Logger.GlobalTraceFormat("AgentController:Checking the Patch MetaData file.");
                string version = string.Empty;
                bool forceApprovalsRefresh = false;
                // Decides whether to refresh approvals. A refresh happens when the file is
                // missing, cannot be deserialized, has an empty version, or contains an approval
                // whose Guid is null. A readable file with a version and an empty list is kept.
                if (File.Exists(framework.PatchManagement.Objects.Approvals.PatchApprovalFile))
                {
                    try //corrupt serialized file ?
                    {
                        // A corrupt file throws here; the inner catch logs it and leaves version
                        // empty, which leads to a refresh below.
                        framework.PatchManagement.Objects.Approvals oApprovals = framework.PatchManagement.Objects.Approvals.DeserializeFromFile();
                        version = oApprovals.Version;
                        // The Guid scan runs only when there is a version and at least one
                        // approval.
                        if (!string.IsNullOrEmpty(version) && oApprovals != null && oApprovals.ApprovalsList.Count > 0)
                        {
                            //empty guid check
                            List<framework.PatchManagement.Objects.Metric> lstApprovals = oApprovals.ApprovalsList;
                            foreach (framework.PatchManagement.Objects.Metric meta in lstApprovals)
                            {
                                // The first approval without a Guid is enough to force a full
                                // refresh.
                                if (meta.Guid == null)
                                {
                                    Logger.GlobalTraceFormat("AgentController:PatchApproval Metric found with no Guid.");
                                    forceApprovalsRefresh = true;
                                    break;
                                }
                            }
                        }


                    }
                    catch (Exception exppatchApprovalFile)
                    {
                        Logger.GlobalTraceFormat("AgentController:PatchApprovalFile Deserialization failed => {0}", exppatchApprovalFile.Message);
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("PatchApprovalFile Deserialization failed => {0}", exppatchApprovalFile);
                        }
                    }
                }
                //new client, pool was shutdown or approvals with no guids
                if (string.IsNullOrEmpty(version) || forceApprovalsRefresh)
                {
                    // Cached patch executables and metadata are removed before the refresh so it
                    // starts from an empty cache.
                    DeletePatchThis();
                    DeletePatchMetaData();
                    try
                    {
                        // The current approvals file is copied to ".old", overwriting an earlier
                        // copy; a missing file makes the copy throw, which is ignored.
                        File.Copy(framework.PatchManagement.Objects.Approvals.PatchApprovalFile, framework.PatchManagement.Objects.Approvals.PatchApprovalFile + ".old", true);
                    }
                    catch (Exception)
                    {
                    }
                    Logger.GlobalTraceFormat("AgentController:Refreshing approvals.");
                    // The refresh runs on its own foreground thread so start() continues without
                    // waiting for it.
                    Thread th = new Thread(() =>
                    {
                        framework.PatchManagement.Managers.ApprovalsMngr.Instance.RefreshApprovals();
                    });
                    th.Start();
                }
                else
                {
                    Logger.GlobalTraceFormat("AgentController:PatchApprovalFile version found {0} - will not refresh approvals.", version);
                }
            }
            catch (Exception expctrl)
            {
                Logger.GlobalTraceFormat("AgentController:Patch Meta File check failed => {0}", expctrl.Message);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("AgentController:Patch Meta File check failed => {0}", expctrl);
                }
            }
        }
        /// <summary>
        /// Verify the endpoint info read from connection string file
        /// </summary>
        private void VerifyEndpoint()
        {
            try
            {
                // No readable connection-string file means the current settings stay as they are.
                ConnectionReader reader = new ConnectionReader();
                if (!reader.Read())
                    return;

                // Both strings must parse as a Version; a malformed value throws and is logged at
                // debug level only by the outer catch.
                Version applianceVersion = new Version(ApplianceConfig.Instance.ApplianceVersion);
                Version connectionReaderApplianceVersion = new Version(reader.ApplianceVersion);

                // The file is used only when the installed appliance version is strictly newer.
                // For example, 5.2 against 5.1 continues, while 5.1 against 5.1 or 5.2 returns.
                if (applianceVersion.CompareTo(connectionReaderApplianceVersion) <= 0)
                {
                    // can not use the settings from connection string because it was created by another appliance
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("VerifyEndpoint: ConnectionString.xml is present. But current agent version {0} is not greater than version in ConnectionString.xml {1}", applianceVersion, connectionReaderApplianceVersion);
                    return;
                }

                string serverip = ServerConfig.Instance.ServerIP;
                if (string.Compare(serverip, "localhost") == 0 || string.Compare(serverip, "127.0.0.1") == 0)
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("VerifyEndpoint: Using endpoint settings from ConnectionString.xml");
                        Logger.WarnFormat("VerifyEndpoint: ServerIP:{0} Protocol:{1} Port:{2} Proxy:{3}", reader.ServerIP, reader.Protocol, reader.Port, reader.Proxy);
                    }
                    // These assignments only change the in-memory ServerConfig; this method calls
                    // no Save.
                    ServerConfig.Instance.ServerIP = reader.ServerIP;
                    ServerConfig.Instance.Protocol = reader.Protocol;
                    ServerConfig.Instance.Proxy = reader.Proxy;
                    try
                    {
                        // A port that fails to convert is logged, while the server IP, protocol
                        // and proxy already assigned above stay in place.
                        int port = Convert.ToInt32(reader.Port);
                        ServerConfig.Instance.Port = port;
                    }
                    catch (Exception)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("VerifyEndpoint: Conversion from string to int failed for port {0}", reader.Port);
                        }
                    }
                }

                // An ApplianceID of -1 is treated as unset and is replaced from the connection
                // string.
                if (ApplianceConfig.Instance.ApplianceID == -1)
                {
                    //looks like ApplianceConfig is corrupted
                    try
                    {
                        // A value that fails to convert leaves ApplianceID at -1 and logs an
                        // error.
                        int applianceid = Convert.ToInt32(reader.ApplianceID);
                        ApplianceConfig.Instance.ApplianceID = applianceid;
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("VerifyEndpoint: Using appliancideid {0} from ConnectionString.xml", reader.ApplianceID);
                        }
                    }
                    catch (Exception)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("VerifyEndpoint: Conversion from string to int failed for applianceid {0}", reader.ApplianceID);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("VerifyEndpoint: exception caught: " + e.Message);
                }
            }
        }

        #region Event Handlers
        /// <summary>
        /// All Unhandled Exceptions are sent to this.
        /// Log it and continue
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // This only logs; it cannot keep the runtime from ending the process after an
                // unhandled exception.
                Logger.Error("Unhandled Exception: ", (Exception)e.ExceptionObject);
            }
            catch (Exception ex)
            {
                // The cast fails when the thrown object is not an Exception, which can happen with
                // exceptions thrown by non-CLS code.
                Logger.Error("Unhandled domain exception caught, but casting out the Exception failed.", ex);
            }
        }

        void DeleteSetupTimer_Elapsed()
        {
            // The timer is disabled first so that a slow delete cannot overlap with the next tick.
            DeleteSetupTimer.Enabled = false;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Attempting to delete setup file");
            }

            FileInfo fileToDelete = null;
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(ApplianceConfig.Instance.SetupFileToDelete);
                }
                // An invalid path makes FileInfo throw, which is swallowed. In that case, or when
                // the file is already gone, the timer stays off and SetupFileToDelete remains
                // saved, so the next start sets up the timer again.
                fileToDelete = new FileInfo(ApplianceConfig.Instance.SetupFileToDelete);
            }
            catch (Exception)
            { }
            // Only an existing file is deleted; the setting is cleared only after a successful
            // delete.
            if (fileToDelete != null && fileToDelete.Exists)
            {
                try
                {
                    fileToDelete.Delete();
                    // Clearing and saving the setting keeps later starts from creating the delete
                    // timer again.
                    ApplianceConfig.Instance.SetupFileToDelete = null;
                    ApplianceConfig.Instance.Save();
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Deleted setup file");
                    }
                }
                catch (Exception)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Unable to delete setup file, retrying later");
                    }
                    // Turning the timer back on retries the delete every 15 seconds until it
                    // succeeds.
                    DeleteSetupTimer.Enabled = true;
                }
            }
        }

        #region AMT Watchdog
        /// <summary>
        /// This timer is used for AMT Watchdog only
        /// The reason why using this is because intialization of AMT object takes too much time
        /// After the initialization of Agent, it sleeps for 30 seconds, after that it inialize the AMT Watchdog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AMTInitializeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string description;
            // IsAMTEnabled fills description. When it returns true, that text is replaced below
            // with the combined presence and storage results.
            if (AMTConstants.IsAMTEnabled("127.0.0.1", out description))
            {
                string amtagentpresenceresult;
                AMT_StartAgentPresence("127.0.0.1", out amtagentpresenceresult);
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("AMT_StartAgentPresence: "+amtagentpresenceresult);
                }
                string amt3pdsresult;
                AMT_Check3PDSConfig(out amt3pdsresult);
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("AMT_Check3PDSConfig: " + amt3pdsresult);
                }
                // Both results are also logged separately above at error level, so they are
                // visible whenever error logging is on, even on success.
                description = amtagentpresenceresult + " " + amt3pdsresult;
            }
            if (Logger.IsErrorEnabled)
            {
                Logger.Error("AMTInitializeTimer_Elapsed: " + description);
            }
        }

        private void AMT_StartAgentPresence(string host, out string description)
        {
            try
            {
                // Credentials come from CredentialsConfig on every call; an empty user makes
                // Intialize fail with its own description.
                string amtuser = CredentialsConfig.Instance.AMTUserName;
                string amtpasswd = CredentialsConfig.Instance.AMTPassword;

                // Each call builds a new manager, and the presence timer's handler uses the field,
                // so it talks to this newest instance.
                m_AMTAgentPresenceManager = new AMTAgentPresenceManager();

                // On success the first heartbeat is sent at once rather than waiting a full timer
                // period.
                if (m_AMTAgentPresenceManager.Intialize(host,amtuser,amtpasswd,out description))
                {
                    Logger.Info(description);

                    //Start a heartbeat
                    m_AMTAgentPresenceManager.SendHeartBeat(out description);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(description);
                    }
                    // The period is HeartBeat in seconds times 1000. For example, a registered
                    // heartbeat of 120 gives HeartBeat 100 and an interval of 100000 ms.
                    AMTAgentPresenceTimer = new TimerReplacement("AMT Agent Presence", Logger, (m_AMTAgentPresenceManager.HeartBeat) * 1000);
                    AMTAgentPresenceTimer.AutoReset = true;
                    AMTAgentPresenceTimer.Elapsed += new IntervalElapsedEventHandler(this.AMTAgentPresenceTimer_Elapsed);
                    AMTAgentPresenceTimer.Enabled = true;
                    // On success description is overwritten with a fixed message, replacing the
                    // heartbeat text logged just above.
                    description = "AMT_StartAgentPresence succeded";
                }
                else
                {
                    // A failed registration keeps Intialize's description, prefixed with the
                    // method name.
                    description = "AMT_StartAgentPresence: " + description;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, not the stack trace.
                description = ex.Message;
            }
        }

        void AMTAgentPresenceTimer_Elapsed()
        {
            string description;
            // SendHeartBeat never throws, so a failed heartbeat is logged and the timer keeps
            // firing.
            m_AMTAgentPresenceManager.SendHeartBeat(out description);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(description);
            }
        }

        private void AMT_Check3PDSConfig(out string description)
        {
            // A fresh manager is used for each check, so no storage connection is kept between
            // calls.
            AMT3PDSManager amt3pdsManager = new AMT3PDSManager();
            amt3pdsManager.Check3PDSConfig(out description);
        }
        
        #endregion
        #endregion Event Handlers

        #region InitRemotingService
        /// <summary>
        /// Creates and starts the remote execution, work scheduler and data persistence timers once.
        /// </summary>
        private void InitiallizeTimers()
        {
            // Safe to call repeatedly: the flag makes every call after the first do nothing until
            // ShutdownTimers clears it.
            if (!timerInitialized)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.initiallizeTimers() : Begin");
                }

                // Rmote Execution Timer
                remoteExecutionTimer = new TimerReplacement("Remote Execution", Logger, 1000); //start this up quickly...
                // The first tick comes after 1 second; the callback then takes the interval from
                // ApplianceConfig.RemoteExecutionPoll.
                remoteExecutionTimer.AutoReset = true;
                remoteExecutionTimer.Elapsed += new IntervalElapsedEventHandler(RemoteExecutionTimerCallback);
                remoteExecutionTimer.Enabled = true;

                // Work Scheduler Timer
                workSchedulerTimer = new TimerReplacement("Work Scheduler", Logger, 1000);
                // Also starts at 1 second and is reset from ApplianceConfig.WorkScheduler on each
                // tick.
                workSchedulerTimer.AutoReset = true;
                workSchedulerTimer.Elapsed += new IntervalElapsedEventHandler(WorkerTimerCallback);
                workSchedulerTimer.Enabled = true;

                // Data Persistence Timer
                dataPersistenceTimer = new TimerReplacement("Data Persistence", Logger, 15000);			//We do it this way so the timer can never overlap
                dataPersistenceTimer.AutoReset = true;	//Interval based, so we can change the interval period dynamically
                dataPersistenceTimer.Elapsed += new IntervalElapsedEventHandler(PersistenceTimerCallback);
                dataPersistenceTimer.Enabled = true;

                // The flag is set only after all three timers exist.
                timerInitialized = true;

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.initiallizeTimers() : End");
                }

            }
        }

        private void ShutdownTimers()
        {
            // Disposes the server request, remote execution, work scheduler, data persistence,
            // setup-delete and AMT presence timers, nulling each one. All run inside a single try,
            // so an exception from one Dispose skips the ones after it.
            if (timerInitialized)
            {
                try
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("AgentController.ShutdownTimers() : Begin");
                    }

                    // Each timer is checked for null, because the setup-delete and AMT timers
                    // exist only in some configurations.
                    if (serverRequestTimer != null)
                    {
                        serverRequestTimer.Dispose();
                        serverRequestTimer = null;
                    }
                    if (remoteExecutionTimer != null)
                    {
                        remoteExecutionTimer.Dispose();
                        remoteExecutionTimer = null;
                    }
                    if (workSchedulerTimer != null)
                    {
                        workSchedulerTimer.Dispose();
                        workSchedulerTimer = null;
                    }
                    if (dataPersistenceTimer != null)
                    {
                        dataPersistenceTimer.Dispose();
                        dataPersistenceTimer = null;
                    }
                    if (DeleteSetupTimer != null)
                    {
                        DeleteSetupTimer.Dispose();
                        DeleteSetupTimer = null;
                    }
                    #region watchdog
                    // The AMT presence timer is disposed here, while the one-shot initialize timer
                    // is not touched.
                    if (AMTAgentPresenceTimer != null)
                    {
                        AMTAgentPresenceTimer.Dispose();
                        AMTAgentPresenceTimer = null;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Error raised on CheckConfigAdapter.Dispose().", ex);
                    }
                }
                // The flag is cleared even when a Dispose threw, so a later InitiallizeTimers
                // would build a fresh set.
                timerInitialized = false;

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.ShutdownTimers() : End");
                }

            }
        }

        /// <summary>
        /// Shares the task handlers and thread pools with the remoting objects and
        /// registers the IPC channel that exposes the remoting service.
        /// </summary>
        private void InitRemotingService()
        {
            // Any failure is logged and swallowed; the agent keeps running without the IPC
            // endpoint.
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.initRemotingService() : Begin");
                }

                // Filled before the channel listens so that remoting objects find the live
                // handlers and pools as soon as clients connect.
                SharedObjects.instance.taskHandler = mTaskHandler;
                SharedObjects.instance.remoteTaskHandler = mRemoteTaskHandler;
                SharedObjects.instance.taskThreadPool = taskThreadPool;
                SharedObjects.instance.remoteTaskThreadPool = remotetaskThreadPool;

                // get Administrators SID
                SecurityIdentifier sid = new SecurityIdentifier(
                            WellKnownSidType.BuiltinAdministratorsSid, null);

                // get localized Administrators group name
                string WorldName = ((NTAccount)sid.Translate(typeof(NTAccount))).ToString();

                // The authorized group is the localized name of the built-in Administrators group,
                // translated from its well-known SID so it matches on non-English Windows. Only
                // its members may connect, and portName names the channel clients open.
                System.Collections.IDictionary prop = new System.Collections.Hashtable();
                prop.Add("authorizedGroup", WorldName);
                prop.Add("portName", "AgentIpcChannel");

                // No sink provider is passed, so the channel uses its default formatter sinks.
                ipcChannel = new IpcServerChannel(prop, null);

                // The second argument is ensureSecurity; passing false leaves the built-in channel
                // security off, so access control rests on the authorizedGroup property.
                ChannelServices.RegisterChannel(ipcChannel, false);
                // SingleCall creates a new RemotingObject for every call, so any state that must
                // outlive a call has to live in SharedObjects.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemotingObject), "RemotingObject", WellKnownObjectMode.SingleCall);
                // Listening begins only after the service type has been registered.
                ipcChannel.StartListening(null);

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.initRemotingService() : End");
                }

            }
            catch (Exception ex)
            {
                // Failures are logged with the full exception.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Remoting service initialization failed.", ex);
                }
            }
        }
        #endregion InitRemotingService

        #region OnConfigUpdated
        /// <summary>
        /// OnConfigUpdated occurs when config updated. We check the Status here
        /// and restart XMPP if it is not "connected"
        /// </summary>
        /// <param name="configType">XMPPConfig Updated or APplianceConfig updated</param>
        private void OnConfigUpdated(CheckConfigAdapter.ConfigType configType)
        {
			// Runs on every ConfigUpdated event from the task handler and serves as the hook that
			// creates the periodic timers and starts XMPP.
			try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(String.Format("OnConfigUpdated({0}) - begin", configType.ToString()));
                }
                // The checker log is attempted on every config update until one submission
                // succeeds.
                SendCheckerLog();
				#region initialize timers
                // Timers are created only on a managed device. An unmanaged device logs a warning
                // on each update and gets them once it becomes managed.
                if (!timerInitialized)
                {
                    // making timers applicable only for managed devices
                    if (!ApplianceConfig.Instance.IsManaged)
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.Warn("This is an unmanaged device: workSchedulerTimer, remoteExecutionTimer and dataPersistenceTimer will not be initialized");
                        }
                    }
                    else
                    {
                        // Only reached while timerInitialized is false, so the timers are built at
                        // most once per run.
                        InitiallizeTimers();
                    }

                }
                #endregion

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentStatus = " + StatusMachine.Instance.Status.ToString());
                }

                // While XMPP is not active, each config update re-checks whether remote execution
                // should run for the current managed state and network status.
                if (!xmppEnabled)
                {
                    WatchRemoteExecutionComponents();
                }



                // XMPP is started only in the Registered or Upgrade status, with both flags false
                // and a valid XMPP configuration.
                if (StatusMachine.Instance.Status == AgentStatus.Registered || StatusMachine.Instance.Status == AgentStatus.Upgrade)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        // The debug message calls ValidateXMPPConfig itself, so that method's own
                        // log lines appear twice whenever debug logging is on.
                        Logger.DebugFormat(String.Format("OnConfigUpdated({0}) - xmppEnabled: {1},xmppChannelInitialized: {2}, ValidateXMPPConfig(): {3}", configType.ToString(), xmppEnabled, xmppChannelInitialized,ValidateXMPPConfig()));
                    }
                    // Requiring both flags to be false keeps this path from starting XMPP a second
                    // time while it is running or after an error has left xmppChannelInitialized
                    // set.
                    if (!xmppEnabled && !xmppChannelInitialized)
                    {
                        if (ValidateXMPPConfig())
                        {
                            InitXmpp();
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("AgentController.RequestTimerCallback() : xmppChannelInitialized ");
                            }
                        }
                            
                    }
 
                }
            }
            catch (Exception ex)
            {
                if(Logger.IsErrorEnabled)
                {
                    Logger.Error("Exception caught in OnConfigUpdated: ", ex);
                }
            }
            finally
            {
                if(Logger.IsDebugEnabled)
                {
                    Logger.Debug("OnConfigUpdated - end");
                }
            }
        }
        #endregion

        #region Request Timer Callback
        /// <summary>
        /// Polls the server for config changes and reschedules the next poll.
        /// When the agent is stopping, the timer is disabled and the agent is
        /// uninstalled if that was requested.
        /// </summary>
        public void ServerRequestTimerCallback()
        {
            // Each tick checks configuration, sets the next interval and keeps the remote
            // execution timer in line with the managed state.
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("ServerRequestTimerCallback - begin");
            }
			try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.RequestTimerCallback() : Begin");
                }

                // Once stopping, the timer turns itself off. If an uninstall was requested, it is
                // started from here, so uninstalling happens only after stop() has set the
                // Stopping status.
                if (StatusMachine.Instance.Status == AgentStatus.Stopping)
                {
                    serverRequestTimer.Enabled = false;
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Request Timer has been stopped.");
                    }
                    // The uninstall runs on this timer thread and only launches the uninstaller
                    // processes; it does not wait for them.
                    if (StatusMachine.Instance.UninstallAgent)
                    {
                        Uninstall();
                    }
                    return;
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("xmppEnabled status:" + xmppEnabled);
                }
                // The config check can raise ConfigUpdated, which runs OnConfigUpdated and may
                // create the timers and start XMPP.
                CheckConfigAdapter.Instance.CheckConfig(null);

                // ServerPoll is used as milliseconds: a value of 300000 gives a 300-second wait,
                // matching the log message below.
                serverRequestTimer.Interval = ApplianceConfig.Instance.ServerPoll;
                serverRequestTimer.AutoReset = true;

                //If we are in unmanaged mode, or not registered, then we need to check to see if the timer should be running...
                WatchRemoteExecutionComponents();

                // The interval is divided by 1000 only for the log text; the timer keeps its value
                // in milliseconds.
                if (Logger.IsDebugEnabled)
                    Logger.Debug("RequestTimerCallback event exiting. "
                        + "Will check again in " + (serverRequestTimer.Interval / 1000).ToString() +
                            " seconds unless XMPP connects before then.");
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.RequestTimerCallback() : End");
                }

            }
            catch (Exception e)
            {
                if (Logger.IsFatalEnabled)
                {
                    Logger.Fatal(e, e);
                }
                // After a failure the next poll comes sooner: a ServerPoll of 300000 gives 150000
                // ms.
                serverRequestTimer.Interval = ApplianceConfig.Instance.ServerPoll / 2; //If we failed for some reason, we wanna retry in a little bit, not forever...
                serverRequestTimer.AutoReset = true;
            }
            finally
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("ServerRequestTimerCallback - end");
                }
            }
		}
		#endregion
		#region WorkerTimer Callback
        /// <summary>
        /// Processes Work and Start Scans for patch, av, malware, custom, auto discovery and backups
        /// and updates all pending tasks.
        /// </summary>
        public void WorkerTimerCallback()
        {
            // Any exception is logged at fatal level and swallowed, so the timer keeps its
            // previous interval and fires again.
            try
            {
                // Once stopping, the timer disables itself on its next tick.
                if (StatusMachine.Instance.Status == AgentStatus.Stopping)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Worker Timer has been stopped.");
                    }
                    workSchedulerTimer.Enabled = false;
                    return;
                }

                //Main Tasks
                mTaskHandler.ProcessTasks();
                // The scan handler is processed before the remote task handler on every tick.
                mRemoteTaskHandler.ProcessTasks();

                // The interval is set only after both handlers have finished, so an exception in
                // either leaves the previous interval in place.
                workSchedulerTimer.Interval = ApplianceConfig.Instance.WorkScheduler; //Not currently dynamic, this should be run often, NBD.

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Worker scheduler done will check in " + (workSchedulerTimer.Interval / 1000) + " seconds");
                }
            }
            catch (Exception e)
            {
                if (Logger.IsFatalEnabled)
                {
                    Logger.Fatal(e, e);
                }
            }
        }
        #endregion
		#region Persistence Callback
        public void PersistenceTimerCallback()
        {
            // Resends data that was saved to cache.
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.PersistenceTimerCallback() : Begin");
                }

                // Once stopping, the timer disables itself instead of sending anything.
                if (StatusMachine.Instance.Status == AgentStatus.Stopping)
                {
                    dataPersistenceTimer.Enabled = false;
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Persistence Timer has been stopped.");
                    }
                    return;
                }

                // The next interval is set before sending, so a change to PersistencePoll takes
                // effect even if a send below throws.
                dataPersistenceTimer.Interval = DataPersistenceConfig.Instance.PersistencePoll;

                // Persisted remote execution data is sent before the other persisted data.
                framework.cache.DataPersistenceManager.getInstance().SendPersistedRemoteExecutionData();
                framework.cache.DataPersistenceManager.getInstance().SendPersistedData();


                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.PersistenceTimerCallback() : End");

                }
            }
            catch (Exception e)
            {
                if (Logger.IsFatalEnabled)
                {
                    Logger.Fatal(e, e);
                }
            }
        }
        #endregion
        #region RemoteExecution Timer Callback
		public void RemoteExecutionTimerCallback()
		{
			// Any exception is logged at fatal level and swallowed; the timer's AutoReset keeps it
			// firing.
			try
			{
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.RemoteExecutionTimerCallback() : Begin");
                }

				// Once stopping, the timer disables itself and returns.
				if(StatusMachine.Instance.Status == AgentStatus.Stopping)
				{
					remoteExecutionTimer.Enabled = false;
					if(Logger.IsInfoEnabled)
					{
						Logger.Info("Remote Execution Timer has been stopped.");
					}
					return;
				}
				// When the agent is not on the good network, the agent status is WaitingNetwork.
				// It needs to add the logic to skip updating remote tasks from server.
                if((StatusMachine.Instance.Status != AgentStatus.Registered) && (StatusMachine.Instance.Status != AgentStatus.Upgrade) )
                {
                    // Outside the Registered and Upgrade states the tick does nothing but log, and
                    // the interval is not refreshed.
                    if(Logger.IsInfoEnabled)
                    {
                        if(StatusMachine.Instance.Status == AgentStatus.WaitingNetwork)
                        {
                            Logger.InfoFormat("The current Agent status is {0}- DNS/Connectivity issue. Skip updating tasks.", StatusMachine.Instance.Status);
                        }
                        else
                        {
                            Logger.InfoFormat("The current Agent status is {0}. Skip updating remote tasks.", StatusMachine.Instance.Status);
                        }
                    }
                    return;
                }

                //Remote Execution Tasks
                if(Logger.IsDebugEnabled)
                {
                    Logger.Debug("Remote Execution Timer fired\r\n");
                }
                // Remote execution tasks are pulled from the server on every tick while this timer
                // runs, which XMPP success stops.
                mRemoteTaskHandler.UpdateTasks(RemoteTaskHandler.RealtimeTaskType.RemoteExecutionTask, false);

                // Configuration is also checked here, so a running remote execution timer checks
                // config at the RemoteExecutionPoll rate as well as the server request rate.
                CheckConfigAdapter.Instance.CheckConfig(null);

                // The interval is refreshed only when the tick reaches this point without an
                // exception.
                remoteExecutionTimer.Interval = ApplianceConfig.Instance.RemoteExecutionPoll;

                if (StatusMachine.Instance.Status == AgentStatus.Registered || StatusMachine.Instance.Status == AgentStatus.Upgrade)
                {
                    if(!xmppEnabled || !xmppChannelInitialized)
                    {
                        // Logged at warn level on every tick until XMPP is up, because it is not
                        // guarded by a level check.
                        Logger.WarnFormat(String.Format("RemoteExecutionTimerCallback() - xmppEnabled: {0},xmppChannelInitialized: {1}, ValidateXMPPConfig(): {2}", xmppEnabled, xmppChannelInitialized,ValidateXMPPConfig()));
                    }

                    // Same start rule as in OnConfigUpdated: both flags false and a valid XMPP
                    // configuration.
                    if (!xmppEnabled && !xmppChannelInitialized)
                    {
                        if (ValidateXMPPConfig())
                        {
                            InitXmpp();
                            if(Logger.IsInfoEnabled)
                            {
                                Logger.Info("AgentController.RemoteExecutionTimerCallback() : xmppChannelInitialized ");
                            }
                        }
                    }
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Remote Execution done will check in " + (remoteExecutionTimer.Interval / 1000) + " seconds");
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.RemoteExecutionTimerCallback() : End");
                }
			}
            catch (Exception e)
            {
                if (Logger.IsFatalEnabled)
                {
                    Logger.Fatal(e, e);
                }
			}
		}
		#endregion
        #region SpawnD2DUninstall
        /// <summary>
        /// This function spawns a self-deleting shell to remove a "managed" D2D install on an appliance
        /// that is being deleted.
        /// Although this appliance is being removed, it's still possible to a backup task from running at the same time as
        /// deletion, which in turn may also result in the agent uninstaller failing.
        /// </summary>
        private void SpawnD2DUninstall()
        {
            // Writes and launches a batch file that waits, then runs a registered uninstall
            // command. It does this only when a customization registry value matches the expected
            // company string and an uninstall entry with the expected display name exists. The
            // process is started and not waited for, so the caller continues immediately.
            if (Logger.IsInfoEnabled)
                Logger.Info("SpawnD2DUninstall: IN");

            // The registry path, value name and expected value below are matched exactly.
            string regPath = @"SOFTWARE\CA\CA ARCserve D2D\Customization";
            string valName = "Company";
            string val     = "Branovik";

            try
            {
                string product_code = null;
                // OpenSubKey returns null when the key is missing, in which case nothing is
                // launched.
                RegistryKey regCAD2DKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                if (regCAD2DKey != null)
                {
                    // A missing value falls back to the empty string, which fails the check below.
                    string RegValue = regCAD2DKey.GetValue(valName, string.Empty).ToString();
                    if (!string.IsNullOrEmpty(RegValue) && RegValue.Equals(val))
                    {
                        // Searches the 64-bit uninstall entries for the given display name and
                        // returns that entry's UninstallString, which is used as the command to
                        // run.
                        product_code = framework.util.RegistryUtil.GetDataBy_KeyValueNameAndValueData64(framework.util.RegistryUtil.Hive.HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "DisplayName", "CA ARCserve D2D", "UninstallString");
                    }
                    regCAD2DKey.Close();
                }
                // Without an uninstall string the install is treated as not managed by the agent,
                // and only a warning is logged.
                if (!string.IsNullOrEmpty(product_code))
                {
                    if (Logger.IsInfoEnabled)
                        Logger.Info("AgentController.SpawnD2DUninstall: reg string: " + product_code);
                    // The appended Windows Installer options suppress the reboot and run with no
                    // user interface.
                    product_code = product_code + " REBOOT=ReallySuppress /qn";
                    string output_file = System.IO.Path.Combine(framework.util.Utility.GetTempFolder(), "log.txt");

                    // create a Windows batch file, which is easier to run than a powershell script
                    string batch_file = System.IO.Path.Combine(framework.util.Utility.GetTempFolder(), "d2dUninstall.bat");
                    // An earlier batch file is removed before a new one is written.
                    FileIOHelper.Delete(batch_file);
                    using (System.IO.StreamWriter file = new System.IO.StreamWriter(batch_file))
                    {
                        file.WriteLine("echo cmd started at %time% > \"" + output_file + "\"");
                        // Pings once with a 120000 ms reply timeout, which holds the script for up
                        // to two minutes before the uninstall command runs; the timestamps around
                        // it go to the log file.
                        file.WriteLine("PING 1.1.1.1 -n 1 -w 120000 >NUL");
                        file.WriteLine("echo cmd woke up at %time% >> \"" + output_file + "\"");
                        file.WriteLine(product_code);
                        file.WriteLine("echo d2d uninstall at %time% >> \"" + output_file + "\"");
                    }


                    // /C makes cmd.exe run the batch file and then exit.
                    string arg = "/C \"" + batch_file + "\"";
                    if (Logger.IsInfoEnabled)
                        Logger.Info("AgentController.SpawnD2DUninstall: cmd = cmd.exe " + arg);
                    Process prc = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", arg);
                    // UseShellExecute must be false for the output redirection set below, and
                    // CreateNoWindow keeps the console hidden.
                    startInfo.UseShellExecute = false;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.CreateNoWindow = true;
                    prc.StartInfo = startInfo;
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("SpawnD2DUninstall: calling batch file");
                    }
                    // Start returns false when no new process was started, which is only logged
                    // here.
                    if (!prc.Start())
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("SpawnD2DUninstall: start error");
                        }
                    }
                }
                else
                {
                    if (Logger.IsWarnEnabled)
                        Logger.Warn("SpawnD2DUninstall: Unmanaged D2D install, skipping removal.");
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("AgentController: an error occurred trying to uninstall D2D: " + e.Message);
                }
            }
        }
        #endregion
		#region uninstall
        /// <summary>
        /// Uninstalls the current Agent. May not be called remotely.
        /// </summary>
        public void Uninstall() {

            // Reads the installer product code from the registry and starts an msiexec removal
            // with it, but only after the batch-based removal above has been launched. Every
            // failure is logged and swallowed.
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.Uninstall() : Begin");
                }
                string productCode = null;
                RegistryKey rk;
                // The deploy type chooses which install key is read: one for endpoint agents, one
                // for everything else.
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.EndpointAgent)
                {
                    rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Branovik Technologies\Windows Agent");
                }
                else
                {
                    rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Branovik Technologies\Windows Software Probe");
                }
                if(rk != null)
                {
                    // The value is cast to string; a value of another registry type throws, and
                    // the catch logs the uninstall as failed.
                    productCode = (string)rk.GetValue("ProductCode");
                }

                // With no product code nothing is uninstalled, not even the batch-based removal.
                if (productCode == null || productCode.Length == 0)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Product code is empty, Can not uninstall Agent/Probe.");
                    }
                }
                else
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("calling SpawnD2DUninstall");
                    }
                    // The batch removal is launched first. It waits before running its own
                    // command, so it is already running when the agent's own uninstall starts.
                    SpawnD2DUninstall();
                    if (Logger.IsInfoEnabled)
                        Logger.Info("calling SpawnD2DUninstall done");

                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Preparing to uninstall Agent/Probe ...");
                    }

                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = "msiexec.exe";
                    // The product code from the registry is inserted as-is after /x, with /quiet
                    // for an unattended removal.
                    info.Arguments = String.Format("/x {0} /quiet", productCode);
                    info.ErrorDialog = false;
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat("ProcessStartInfo: Filename={0} Arguments={1}", info.FileName, info.Arguments);
                    }
                    // Launched without waiting, so this method returns while the uninstall is
                    // still running.
                    Process.Start(info);
                }//end else
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentController.Uninstall() : End");
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed to uninstall Agent/Probe.", e);
                }
            }
        }

        /// <summary>
        /// Before appliance stop, submit appliance action is sent to update appliance action to ask DMS
        /// to reboot agent/probe.
        /// </summary>
        public void SendShutDownMessageToDMS()
        {
            // Sends a single appliance action of type DeviceReboot to the server and logs the
            // boolean result; any failure is logged and swallowed.
            try
            {
                // If there aspires other types of appliance actions, additional 3PJob will be added to
                // this structure.
                framework.serverproxy.T_ApplianceAction appAction = new dradaria.agent.framework.serverproxy.T_ApplianceAction();
                // The action type is the only field set on the action.
                appAction.ActionType = "DeviceReboot";

                framework.serverproxy.T_ApplianceAction[] appActions = new dradaria.agent.framework.serverproxy.T_ApplianceAction[1];
                appActions[0] = appAction;

                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat(" *** NOTE *** Controller Starting to send shut down message to DMS. Action Type: {0}", appAction.ActionType);
                }
                // The submit result is only logged; the caller is not told whether the server
                // accepted it.
                bool rc = dradaria.agent.framework.rpc.ServerProxy.Instance.SubmitApplianceActionUpdate(appActions);
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat(" *** NOTE *** Controller finished sending shut down message to DMS. Submit result was: {0}", rc.ToString());
                }
            }
            catch (Exception exception)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR *** Failed to send shut down message to DMS. Error: {0}", exception.Message);
                }
            }
        }

        #endregion

        #region Stop
        /// <summary>
        /// Begin shutting down this Server/Agent
        /// </summary>
        public void stop()
        {
            // Stopping happens in three try blocks, so a failure in one part still lets session
            // quit, thread cleanup, the IPC unregister and PerfMon close run.
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Preparing to stop Agent/Probe ...");
                }

                #region stop all timers
                // Setting Stopping first makes any timer callback that fires during shutdown
                // disable itself, including the server request timer when ShutdownTimers has
                // nothing to dispose.
                StatusMachine.Instance.Status = AgentStatus.Stopping;
                //Stop Timers
                ShutdownTimers();

                // Disposing the config adapter has its own try so that a failure there does not
                // skip the service shutdowns below.
                try
                {
                    //Clean up our adapter
                    CheckConfigAdapter.Instance.Dispose();
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Error raised on CheckConfigAdapter.Dispose().", ex);
                    }
                }
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("AgentController.stop(): stopping CriticalThreads");
                }
                // Background services are stopped in order: critical threads, status machine,
                // server client, then the maintenance groups.
                CriticalThreads.Instance.Stop();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("AgentController.stop(): stopping StatusMachine");
                }
                StatusMachine.Instance.Stop();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("AgentController.stop(): stopping SISClient");
                }
                SISClient.Instance.Stop();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("AgentController.stop(): stopping Maint group");
                }
                // Each maintenance singleton is stopped and then has its static Cleanup called.
                EndpointSecurity.EndpointSecurityMaintenance.Instance.Stop();
                EndpointSecurity.EndpointSecurityMaintenance.Cleanup();

                RemoteControl.RemoteControlMainentance.Instance.Stop();
                RemoteControl.RemoteControlMainentance.Cleanup();

                ManagementTaskMaintenance.Instance.Stop();
                dradaria.agent.IntegratedBackupMaintenance.IntegratedBackupMaint.Instance.Stop();

                try
                {
                    // ignore if error during shutdown
                    AutomationManager.AutomationManager.Instance.Shutdown();
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Failed to stop AutomationManager", e);
                    }
                }
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("AgentController.stop(): stopping task handlers");
                }
                // Task handlers are stopped before the data sender, and their pools are only
                // closed later in the second block.
                mTaskHandler.Stop();
                mRemoteTaskHandler.Stop();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("AgentController.stop(): stopping DataSenders");
                }
                // The data sender is stopped here, but its queued scan responses are read and
                // cached in the next block.
                DataSender.getInstance().Stop();
                // The XMPP client is stopped only while xmppEnabled is true; after an XMPP error
                // or shutdown has cleared it, the client is not stopped here.
                if (xmppEnabled)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("xmppClient.Stop() about to be called.");
                    }
                    HttpBindClient.Instance.Stop();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("xmppClient.Stop() has finished.");
                    }
                }
                #endregion

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Try stop LocalAssetDiscovery");
                }

                // The pool lookup can return null, in which case the wait and shutdown are
                // skipped.
                NASmartThreadPool pool = NASmartThreadPool.GetNASThreadPool(false, 0, 0, Logger);
                if(pool != null)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("AgentController.stop(): stopping LocalAssetDiscovery-NASmartThreadPool");
                    }
                    // Waits one second at a time, for at most 30 seconds, until the pool has no
                    // active threads. If it is idle at the first check the logged count is 0; if
                    // it never goes idle, the loop ends after 30 sleeps and logs 30.
                    int sleep_time = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (pool.ActiveThreads == 0)
                            break;
                    }
                    while (++sleep_time < 30);
                    /*
                     * Need to call shutdown after the pool is not busy for fear the
                     * the remaining work items will block the shutdown.
                     */
                    pool.Shutdown();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("NASmartThreadPool, waited {0}", sleep_time);
                    }
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("LocalAssetDiscovery stopped");
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Error raised when stopping asset discovery ...", ex);
                }
            }

            // Runs even when the first block threw, so server sessions are still quit and pending
            // responses are cached.
            try
            {
                #region SessionQuit
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Quitting all sessions ...");
                }
                // Each server proxy session type is quit separately.
                ServerProxy.Instance.SessionQuit(ServerProxyType.SubmitLog);
                ServerProxy.Instance.SessionQuit(ServerProxyType.PostLog);
                ServerProxy.Instance.SessionQuit(ServerProxyType.GetConfig);

                Thread.Sleep(1000);
                #endregion
                #region Close Threads
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Clearing all threads ...");
                }
                // Each pool is checked for null, because start() may have stopped before creating
                // it.
                if (taskThreadPool != null)
                {
                    taskThreadPool.Close();
                }
                if (remotetaskThreadPool != null)
                {
                    remotetaskThreadPool.Close();
                }

                #endregion

                // Scan responses still queued in the data sender are written to cache files
                // instead of being dropped.
                Queue mQueue = DataSender.getInstance().getScanTaskQueue();
                if (mQueue.Count > 0)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Saving task responses to cache files ...");
                    }
                    dradaria.agent.framework.cache.DataPersistenceManager.getInstance().submitAllToCache(ref mQueue);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Error raised when stopping Agent ...", ex);
                }
            }

            // Runs even when the earlier blocks threw, so the IPC channel, PerfMon and the IMR
            // wrapper are always released.
            try
            {
                #region Unregister Remoting
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Unregistering IPC Channel ...");
                }
                // A null channel means remoting setup failed or never ran, so there is nothing to
                // unregister.
                if (ipcChannel != null)
                {
                    ChannelServices.UnregisterChannel(ipcChannel);
                }
                #endregion
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Closing Performance Monitor ...");
                }
                // Closed after the channel is gone; IMRClose pairs with IMRInitialize in start().
                PerfMon.Instance.Close();

                IDERWrapper.IMRClose();
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Error raised when stopping Agent ...", ex);
                }
            }

            // Logged outside every try, so this line appears even when parts of shutdown failed.
            Logger.Info("AgentController.stop() completed.");
        }
        #endregion
        #region SendCheckerLog
        private void SendCheckerLog()
        {
            // Runs until one submission succeeds. A missing Checker.log also counts as done and is
            // saved, so the file is never looked for again. A failed or empty submission leaves
            // the flag false, so the next config update tries again.
            if (ApplianceConfig.Instance.CheckerLogSent == false)
            {
                StreamReader logFile = null;
                try
                {
                    string filePath = AppDomain.CurrentDomain.BaseDirectory.ToString();
                    filePath = System.IO.Path.Combine(filePath, "Checker.log");
                    // The log is looked for in the executable's own directory.
                    if (File.Exists(filePath))
                    {
                        byte[] data = null;
                        logFile = new StreamReader(filePath);
                        if (logFile != null)
                        {
                            //Read from file
                            data = Encoding.ASCII.GetBytes(logFile.ReadToEnd());
                        }
                        // An empty file produces no bytes, so nothing is sent and the flag stays
                        // false.
                        if (data != null && data.Length > 0)
                        {
                            ServerProxy proxy = ServerProxy.Instance;
                            //Send it; log the response which will be compared with the received amount as well as any exceptions
                            ApplianceConfig.Instance.CheckerLogSent = proxy.submitCheckerLog(data);

                            //If submission is a success, save ApplianceConfig
                            if (ApplianceConfig.Instance.CheckerLogSent)
                                ApplianceConfig.Instance.Save();
                        }
                    }
                    else
                    {
                        // With no log file to send, the flag is set and saved so later calls
                        // return at once.
                        ApplianceConfig.Instance.CheckerLogSent = true;
                        ApplianceConfig.Instance.Save();
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("RequestTimerCallback: Failed to load and submit checker log: " + ex.Message);
                    }
                }
                finally
                {
                    // The reader is closed in finally, so the file handle is released even when
                    // the submission throws.
                    if (logFile != null)
                        logFile.Close();
                }
            }
        }
        #endregion

		#region XMPP Messaging

        /// <summary>
        /// XMPP client is used to connect to Web server by HTTP using continuous connection
        /// mode to update the most recent config.
        /// </summary>
        private void InitXmpp()
        {
            // Starts the XMPP client. On success both flags become true; on failure both are
            // reset, so the next config update or remote execution tick may try again.
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("InitXmpp - begin");
            }
            // Marked before Start is called, and reset in the catch if Start throws.
            xmppChannelInitialized = true;
            try
            {
                HttpBindClient.Instance.Start();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("XMPP thread started");
                }
                // xmppEnabled becomes true as soon as Start returns, which stops OnConfigUpdated
                // from calling WatchRemoteExecutionComponents. The polling timers are only
                // switched off later, when OnXmppSuccess runs.
                xmppEnabled = true;
                xmppChannelInitialized = true;
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                    Logger.Error("AgentController.initXmpp() : Failed , Exception captured: AgentController.initXmpp():" + e.Message);
                // Clearing both flags makes XMPP eligible to start again on a later tick.
                xmppEnabled = false;
                xmppChannelInitialized = false;
            }
            finally
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("InitXmpp - end");
                }
            }

        }

        /// <summary>
        ///  OnXmppError event occurs when xmppSendRequestForChangedConfig throws any exception
        ///  which is propogated to HttpBindClient. XMPP is disabled for the current session only.
        ///  The disabled stated will be recoverd as soon as agent/probe restarted
        /// </summary>
        private void OnXmppError()
        {
            // Failures inside this handler are logged and swallowed so they do not propagate back
            // into the XMPP client.
            try
            {
                if (XmppLogger.IsWarnEnabled)
                {
                    XmppLogger.Warn("From AgentController: XMPP exception occured, Resuming the normal polling");
                }

                // Polling is restored only while XMPP was active. xmppChannelInitialized stays
                // true, so neither start path calls InitXmpp again during this run.
                if (xmppEnabled)
                {
                    RestorePollSettings();
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Caught exception in onXmppError(): " + ex);
                }
            }
        }

        /// <summary>
        /// Agent/Probe revert to use Normal polling if XMPP not connect or normal polling allowed
        /// in ApplianceConfig
        /// </summary>
        private void DisableXMPPPollSettings()
        {
            // Marks XMPP as active and turns off the server request and remote execution timers.
            // The work scheduler and data persistence timers keep running.
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("DisableXMPPPollSettings - begin");
            }

            //Enable this to make sure we do not continue normal polling
            xmppEnabled = true;


            if (XmppLogger.IsWarnEnabled)
            {
                XmppLogger.Warn("From AgentController: EnableXMPPPollingSettings(): Disabled the serverRequestTimer & remoteExecutionTimer");
            }
            // From here on, only RestorePollSettings or WatchRemoteExecutionComponents turn these
            // timers back on.
            serverRequestTimer.Enabled = false;
            remoteExecutionTimer.Enabled = false;

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("DisableXMPPPollSettings - end");
            }
        }

        /// <summary>
        ///  This method is called when the agent/probe is stopped or some problem occurs with xmpp.
        /// </summary>
        private void RestorePollSettings()
        {
            // Clears xmppEnabled and restarts the server request timer unless the agent is
            // stopping or the timer no longer exists. The remote execution timer is not restarted
            // here; the next request tick re-enables it through WatchRemoteExecutionComponents
            // when the device is managed.
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("RestorePollSettings - begin");
            }

            //Enable this to make sure we do not continue normal polling
            xmppEnabled = false;

            // A Stopping status or a timer already disposed by ShutdownTimers means polling stays
            // off.
            if((StatusMachine.Instance.Status != AgentStatus.Stopping) &&
                (serverRequestTimer != null))
            {
                // A 10 ms interval makes the next poll happen almost at once; that callback then
                // resets the interval to ServerPoll.
                serverRequestTimer.Interval = 10;
                serverRequestTimer.Enabled = true;

                if (XmppLogger.IsWarnEnabled)
                {
                    XmppLogger.Warn("From AgentController: Restarted serverRequestTimer onXmppError ");
                }

                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("Restarted serverRequestTimer onXmppError");
                }
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("RestorePollSettings - end");
            }
        }

        /// <summary>
        /// This function restarts remote execution if its turned off and its supposed to be manged
        /// or stops it if its on and its supposed to be unmanaged
        /// This function is excecuted when polling is started (normal or XMPP set) which is good
        /// because the managed state of the appliance may have changed.
        /// It assures that the remote execution objects are always up
        /// ONLY if we are in managed mode.
        /// </summary>
        private void WatchRemoteExecutionComponents()
        {
            // Remote execution runs only on a managed device that is not waiting for the network.
            // Otherwise the timer is stopped, while remote control maintenance is only ever
            // started here, never stopped.
            if (ApplianceConfig.Instance.IsManaged && StatusMachine.Instance.Status != AgentStatus.WaitingNetwork)
            {
                if (remoteExecutionTimer != null && !remoteExecutionTimer.Enabled)
                {
                    remoteExecutionTimer.Enabled = true;
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("WatchRemoteExecutionComponents: RemoteExecutionTimer Started");
                    }
                }
                // Remote control maintenance is started whenever it is not running, even if the
                // remote execution timer has not been created yet.
                if (!RemoteControl.RemoteControlMainentance.Instance.IsStarted)
                {
                    RemoteControl.RemoteControlMainentance.Instance.Start();
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("WatchRemoteExecutionComponents: RemoteControlMaintenanceInstance Started");
                    }
                }
            }
            else if(!ApplianceConfig.Instance.IsManaged || StatusMachine.Instance.Status == AgentStatus.WaitingNetwork)
            {
                // Checks for null, because the timer does not exist before the first managed
                // config update.
                if (remoteExecutionTimer != null && remoteExecutionTimer.Enabled)
                {
                    remoteExecutionTimer.Enabled = false;
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("StartRemoteExecutionComponents: RemoteExecutionTimer Stopped");
                    }
                }
            }
        }

        /// <summary>
        ///  OnXmppShutdown handles the cases when XMPP shutdown due to XMPP
        ///  exception (occured after victory over all available retries) or Web server
        ///  URL change or disabled XMPP on webserver.
        /// </summary>
		private void OnXmppShutdown(string xmppMsg)
		{
			// Acts only while XMPP is active. A "URLChange" message restores polling and keeps
			// XMPP allowed. A message of "XMPP" only clears xmppChannelInitialized, leaving
			// xmppEnabled set and polling off. Any other message turns off XMPP in the saved
			// appliance config and then restores polling.
			try
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("XMPP Shutdown received, Resuming the normal polling. xmppEnabled=" + xmppEnabled.ToString());
                }

                if (xmppEnabled)
                {
                    // Clearing this flag means that, once RestorePollSettings also clears
                    // xmppEnabled, the next eligible tick can start XMPP again.
                    xmppChannelInitialized = false;
                    if (xmppMsg == "URLChange")
                    {
                        RestorePollSettings();
                    }
                    else if (xmppMsg != "XMPP")
                    {
                        // Saving IsXMPPAllowed as false makes ValidateXMPPConfig fail from now on,
                        // so XMPP stays off even across restarts until the setting changes.
                        ApplianceConfig.Instance.IsXMPPAllowed = false;
                        ApplianceConfig.Instance.Save();
                        RestorePollSettings();
                    }
                }
			}
			catch (Exception ex)
            {
                if(Logger.IsErrorEnabled)
                {
                    Logger.Error("Caught exception in onXmppShutdown(): " + ex);
                }
			}
		}
        /// <summary>
        /// OnXmppSuccess occurs when XMPP component is successfully established connection
        /// to BOSH server (server with Rest API for time stamp generation by Web interface).
        ///
        /// Set the Event flag to true to terminate querying to the server - remote execution
        /// or config polling)
        /// </summary>
		private void OnXmppSuccess()
		{
            // Runs when the XMPP connection is established; from then on, changes are expected
            // over XMPP instead of through polling.
            if (Logger.IsWarnEnabled)
            {
                Logger.Warn("OnXmppSuccess - begin. XMPP has connected - disabling polling.");
            }
            // Switches off the request and remote execution polling timers and keeps xmppEnabled
            // set.
            DisableXMPPPollSettings();
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("OnXmppSuccess - end");
            }
		}

        /// <summary>
        /// XMPP can be started ONLY if appliance is in managed mode & XMPP is enabled in webserver.
        /// Either of these may change, restricting or reenabling XMPP
        /// </summary>
        private bool ValidateXMPPConfig()
        {
            // Returns true only for a managed device that allows XMPP, has both timeouts of at
            // least one second, and has a non-empty URL and password. Any exception while reading
            // the config also returns false.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ValidateXMPPConfig(): begin");
            }
            try
            {

                // Both conditions must hold; otherwise the current values are logged at warn level
                // and false is returned.
                if (ApplianceConfig.Instance.IsManaged && ApplianceConfig.Instance.IsXMPPAllowed)
                {
                    // For example, a WaittimeoutInSeconds of 0 or an empty URL is enough to reject
                    // the configuration.
                    if (ApplianceConfig.Instance.WaittimeoutInSeconds < 1 || ApplianceConfig.Instance.ReadtimeoutInSeconds < 1 || string.IsNullOrEmpty(ApplianceConfig.Instance.URL) || string.IsNullOrEmpty(ApplianceConfig.Instance.Password))
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.Warn("ValidateXMPPConfig : Invalid parameter value found for XMPP configuration in ApplianceConfig");
                            Logger.Warn("ValidateXMPPConfig(): end - returning false");
                        }
                        return false;
                    }
                    
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("ValidateXMPPConfig : Successful");
                        Logger.Debug("ValidateXMPPConfig(): end - returning true");
                    }
                    return true;

                }
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("ValidateXMPPConfig(): ApplianceConfig.IsManaged={0} and ApplianceConfig.IsXMPPAllowed={1}", ApplianceConfig.Instance.IsManaged, ApplianceConfig.Instance.IsXMPPAllowed);
                    Logger.Warn("ValidateXMPPConfig(): end - returning false");
                }
                return false;
                
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Exception occured when validating the XMPP configuration in AppilanceConfig. Exception=" + e.Message);
                }
            }
            if (Logger.IsWarnEnabled)
            {
                Logger.Warn("ValidateXMPPConfig(): end - returning false");
            }
            // Reached only after an exception, so a config read error counts as an invalid
            // configuration.
            return false;
        }
        #endregion

    }
}
