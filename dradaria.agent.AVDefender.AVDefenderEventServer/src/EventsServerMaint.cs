/*
 * Runs the AV Defender bridge as a process whose first argument picks one of three modes. Main
 * configures log4net and calls StartEventServer on a worker thread, then blocks until
 * AvDefender.Instance.ServerShutDownEvent is signalled. "Agent" starts the events thread,
 * publishes AvDefenderEventsPoster over an IPC channel and returns, so the process lives until
 * that event fires. "Probe" and "Test" perform one poster request each and end the process with
 * exit code 0 on success or -1 on failure. The channel is kept in ipcChannel so that either the
 * Probe path or Main's shutdown step can unregister it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;

using log4net;
using log4net.Appender;
using log4net.Repository;

using dradaria.agent.AVDefenderUtil;
using ServerWorkResults = dradaria.agent.AVDefenderUtil.ServerWorkResults;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    public class EventsServerMaint
    {

        /// <summary>
        /// Wraps the log4net logger for this type; every log call is guarded by the matching
        /// Is*Enabled check.
        /// </summary>
        private AVDefenderServerLogger logger = new AVDefenderServerLogger(LogManager.GetLogger(typeof(EventsServerMaint)));
        /// <summary>
        /// Set only by Register_IPC_Chennel and stays null if registration fails, which
        /// UnRegister_IPC_Chennel checks before unregistering.
        /// </summary>
        private IpcServerChannel ipcChannel;
          
        /// <summary>
        /// Dispatches on args[0] (action) and args[1] (managedStatus), both trimmed. Agent and
        /// Probe need a non-empty second argument; Test does not. For example, {"Agent"} alone, or
        /// any unknown action, logs "Invalid arguments" and exits with -1. Only the Agent path
        /// returns normally; the other paths call Environment.Exit.
        /// </summary>
        public void StartEventServer(string[] args)
        {
            try
            {
                string action = null;
                string managedStatus = null;


                // Null or empty args leave action null, which falls through to the
                // invalid-arguments branch below.
                if (args != null && args.Length > 0)
                {

                    try
                    {

                        if (!String.IsNullOrEmpty(args[0]))
                        {
                            action = args[0].Trim();
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("Events Server action from arguments: {0}", action.ToString());
                            }

                        }


                        if (args.Length > 1 && !String.IsNullOrEmpty(args[1]))
                        {
                            managedStatus = args[1].Trim();
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("Events Server action value from arguments: {0}", managedStatus.ToString());
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat("Caught exception parsing commandline: {0}", ex.Message);
                        }
                        // A parsing failure ends the whole process at once instead of reaching the
                        // mode dispatch with partly parsed values.
                        Environment.Exit(-1);

                    }

                }


                if (action == "Agent" && !String.IsNullOrEmpty(managedStatus))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug(" *** START *** Starting AV Defender Bridge for Agent");
                    }


                    // Any second argument other than exactly "Managed" (case-sensitive) still
                    // starts the agent bridge, only without setting IsManaged.
                    if (managedStatus == "Managed")
                        AvDefender.Instance.IsManaged = true;

                    AvDefender.Instance.StartBitdefenderEventsThread();
                    // The channel is registered after the events thread starts, and this branch
                    // then returns; Main keeps the process alive by waiting on
                    // ServerShutDownEvent.
                    Register_IPC_Chennel();


                }
                else if (action == "Probe" && !String.IsNullOrEmpty(managedStatus))
                {
                   

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug(" *** START *** Starting AV Defender Bridge for Probe");
                    }

                    // Probe mode always runs as managed, and its second argument is the policy
                    // file location, not a managed flag.
                    AvDefender.Instance.IsManaged = true;
                    AvDefender.Instance.StartAvdusEventsThread();
                    Register_IPC_Chennel();

                    AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
                    workItem.Type = "POLICY_STATUS";
                    workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
                    workItem.PolicyRunInterval = 0;
                    // The trimmed second argument is passed to AddPolicy as the full policy file
                    // path.
                    workItem.PolicyFullNameFileLocation = managedStatus;
                    workItem.UpdateServerWorkItem = true;
                    AvDefenderEventsPoster poster = new AvDefenderEventsPoster();
                    ServerWorkResults.ServerWorkResult workResult = poster.AddPolicy(workItem);

                    if (workResult.ServerWorkRequestSucceeded)
                    {

                        // The channel is unregistered on both outcomes before exiting, so the
                        // process exit code alone reports whether AddPolicy succeeded.
                        UnRegister_IPC_Chennel();
                        Environment.Exit(0);
                    }
                    else
                    {
                        UnRegister_IPC_Chennel();

                        Environment.Exit(-1);

                    }


                }
                else if (action == "Test")
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug(" *** START *** Starting AV Defender Bridge for Test");
                    }

                    AvDefender.Instance.IsManaged = true;

                    AvDefender.Instance.StartAvdusEventsThread();

                    AvDefenderEventsPoster poster = new AvDefenderEventsPoster();
                    AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
                    workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
                    workItem.LogLevel = logger.LogLevel;
                    // Starts as an empty result so the exit check below has a value on every
                    // branch; each branch then replaces it with the poster's reply.
                    ServerWorkResults.ServerWorkResult workResult = new ServerWorkResults.ServerWorkResult();

                    // With no second argument, the current server address is read first and, only
                    // if that returns non-empty JSON, set again with an empty JsonString. With an
                    // argument, that argument is sent as the address JSON directly.
                    if (String.IsNullOrEmpty(managedStatus))
                    {
                        workItem.Type = "Get Server Address";
                        workResult = poster.GetServerAddress(workItem);
                        // If Get Server Address returns empty JSON, workResult stays the Get
                        // result, so its success flag decides the exit code.
                        if (!String.IsNullOrEmpty(workResult.WorkResultDataAsJSONString))
                        {
                            workItem.Type = "Set Server Address";
                            workItem.JsonString = "";
                            workResult = poster.SetServerAddress(workItem);
                        }
                    }
                    else
                    {
                        workItem.Type = "Set Server Address";
                        workItem.JsonString = managedStatus;
                        workResult = poster.SetServerAddress(workItem);
                    }

                    if (workResult.ServerWorkRequestSucceeded)
                    {
                        Environment.Exit(0);
                    }
                    else
                    {
                        Environment.Exit(-1);
                    }


                }
                else
                {
                    logger.Error(" *** ERROR ***  Invalid arguments.");

                    Environment.Exit(-1);
                }

            }
            catch (Exception ex)
            {
                // Errors are only logged here; the worker thread then ends, and Main stays blocked
                // on ServerShutDownEvent.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to start event server. Error: {0}", ex.Message);
                }
            }
        }


        /// <summary>
        /// Creates an IPC server channel on port name "AVDefenderBridge" and publishes
        /// AvDefenderEventsPoster at a URI equal to its full type name. Failures are logged and
        /// swallowed, so the caller continues without a listening channel.
        /// </summary>
        private void Register_IPC_Chennel()
        {
            try
            {
                // Resolves the built-in Administrators SID to its localized account name. As the
                // channel's authorizedGroup, this limits which Windows accounts may connect.
                System.Security.Principal.SecurityIdentifier everyoneSid = new System.Security.Principal.SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, (System.Security.Principal.SecurityIdentifier)null);
                string everyone = ((NTAccount)everyoneSid.Translate(typeof(NTAccount))).ToString();
                IDictionary authorizedPortProperties = new Hashtable();
                authorizedPortProperties.Add("authorizedGroup", everyone);
                authorizedPortProperties.Add("portName", "AVDefenderBridge");
                ipcChannel = new IpcServerChannel(authorizedPortProperties, null);
                // Registered with ensureSecurity false.
                ChannelServices.RegisterChannel(ipcChannel, false);
                // A type name without an assembly qualifier is resolved against the calling
                // assembly, which is where this namespace lives.
                Type IPCMyType = Type.GetType("dradaria.agent.AVDefender.AVDefenderEventServer.AvDefenderEventsPoster");
                // SingleCall mode creates a fresh AvDefenderEventsPoster for every remote call, so
                // no instance state carries over between client requests.
                RemotingConfiguration.RegisterWellKnownServiceType(IPCMyType, "dradaria.agent.AVDefender.AVDefenderEventServer.AvDefenderEventsPoster", WellKnownObjectMode.SingleCall);
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Successfully registered IPC channel. AVDefender Bridege is ready.");
                }

            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to register IPC chennel. Error: {0}", ex.Message);
                }
            }
        }

        private void UnRegister_IPC_Chennel()
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Unregistering IPC Channel ...");
                }
                // Skips the call when registration never created a channel. Exceptions from
                // unregistering, for example a channel already removed, are caught and logged
                // below.
                if (ipcChannel != null)
                {
                    ChannelServices.UnregisterChannel(ipcChannel);
                }
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Successfully unregistered IPC channel.");
                }


            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to unregister IPC chennel. Error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// The worker thread sets eventsServer, and this thread reads it only after the shutdown
        /// event. It stays null if the worker never got that far, and the check below handles that
        /// case.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                EventsServerMaint eventsServer = null;


                Thread thread = new Thread(new ThreadStart(
                                                                            delegate
                                                                            {
                                                                                // Logging configuration errors are ignored, so the
                                                                                // server still starts even if
                                                                                // AVDefenderLog4netServer.config beside the
                                                                                // executable is missing or invalid.
                                                                                try
                                                                                {

                                                                                    System.IO.FileInfo log4netConfig =
                                                                                        new System.IO.FileInfo(
                                                                                            AppDomain.CurrentDomain.
                                                                                                BaseDirectory +
                                                                                            "AVDefenderLog4netServer.config");
                                                                                    log4net.Config.XmlConfigurator.
                                                                                        Configure(log4netConfig);

                                                                                }
                                                                                catch (Exception)
                                                                                {

                                                                                }

                                                                                eventsServer = new EventsServerMaint();
                                                                                eventsServer.StartEventServer(args);


                                                                            }));

                thread.Name = "AVDefenderBridgeMain";
                thread.Start();

                // Blocks the main thread until some component signals the shutdown event. The
                // Probe, Test and invalid-argument paths never reach the code after this because
                // they call Environment.Exit.
                AvDefender.Instance.ServerShutDownEvent.WaitOne();


                if (eventsServer != null)
                    eventsServer.UnRegister_IPC_Chennel();


                // Flushes buffering appenders so that log events still held in memory are written
                // out before the process ends.
                ILoggerRepository rep = log4net.LogManager.GetRepository();
                foreach (log4net.Appender.IAppender appender in rep.GetAppenders())
                {
                    BufferingAppenderSkeleton buffer =
                        appender as BufferingAppenderSkeleton;

                    if (buffer != null)
                    {
                        buffer.Flush();
                    }
                }


            }
            catch (Exception ex)
            {
                
                // Falls back to the Windows event log because a failure here may have happened
                // before or without working log4net output.
                EventLog eventLog = new EventLog("");
                eventLog.Source = "AVDevender BranoVik Agent Bridge";
                eventLog.WriteEntry("Failed to start BranoVik AVDevender Agent Bridge " + ex.Message,
                                        EventLogEntryType.Error);
            }



        }
    }
}
