/*
 * Runs queued WsusCommand objects from a one-shot System.Timers.Timer inside a singleton. The
 * constructor seeds the queue with three commands but does not start the timer; Start does. Each
 * tick checks that the WSUS server is reachable and not busy, records the last sync time, and then
 * keeps picking the first command whose CanRun is true and running it outside the queue lock,
 * until a full pass finds none. Finished commands leave the queue unless they resubmit themselves,
 * as WSUSServerConfigCommand does, and EnqueueCommand uses each command's CompareTo to replace or
 * keep duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Timers ;
using dradaria.agent.framework;
using log4net ;
namespace WSUSManager
{
    class WsusCommandsManager
    {
        /// <summary>
        /// Static initializers run in textual order, so Logger exists before _Instance is built and
        /// before Initialize can log through it.
        /// </summary>
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WsusCommandsManager)));

        private const int m_DefaultTimerInterval = 60000 * 1; // 1 minutes
        System.Timers.Timer m_Timer;
        int m_TimerInterval = m_DefaultTimerInterval;
        Queue<WsusCommand> m_Commands;
        object _notReentrant = new object();  // for threading
        bool _doCommands;

        public enum CommandType
        {
            GroupConfiguration,
            ServerConfiguration,
            PatchApproval
        }

        static readonly WsusCommandsManager _Instance = new WsusCommandsManager();

        public static WsusCommandsManager Instance
        {
            get { return WsusCommandsManager._Instance; }
        }
        
        private WsusCommandsManager()
        {
            // The queue must exist before Initialize, because Initialize submits commands through
            // EnqueueCommand.
            m_Commands = new Queue<WsusCommand>();
            Initialize();

            m_Timer = new System.Timers.Timer();
            // With AutoReset off, each Start gives a single tick; RunCommands restarts the timer
            // in its finally block, so the next interval counts from the end of a run.
            m_Timer.AutoReset = false;
            m_Timer.Enabled = false;            
            m_Timer.Interval = m_DefaultTimerInterval;
            m_Timer.Elapsed += new ElapsedEventHandler(RunCommands);
        }

        void Initialize()
        {
            try
            {
                SubmitCommand(PatchDiscoCmdFactory.Instance);
                SubmitCommand(PatchesNeededCmdFactory.Instance);
                // 5 × 1000 × 60 × 60 × 24 = 432,000,000 ms, which fits in an int.
                int FiveDaysMilliSec = 5 * 1000 * 60 * 60 * 24;
                SubmitCommand(new PatchesApprovalTamperProofCmd(FiveDaysMilliSec));
            }
            catch (Exception e)
            {
                Logger.Error("CommandManager Initialization failed : " + e.Message );
            }
        }

        internal void Start()
        {
            if (!_doCommands)
            {
                Logger.Info("WSUS monitoring is being enabled" );
            }
            _doCommands = true ;
            // Start does not reset m_TimerInterval, so the tick after a busy server still sets the
            // interval RunCommands chose.
            m_Timer.Interval = m_DefaultTimerInterval;
            if (!m_Timer.Enabled)
            {
                m_Timer.Start();
            }
        }
        internal void Stop()
        {
            if (_doCommands)
            {
                Logger.Info("WSUS monitoring is being disabled");
            }
            // Only clears the flag; the pending tick sees it, disables the timer and returns
            // without restarting it.
            _doCommands = false;
        }
        public bool IsEnabled
        {
            get { return _doCommands; }
        }
        private void RunCommands(object sender, ElapsedEventArgs args)
        {
            if (!_doCommands)
            {
                m_Timer.Enabled = false;
                return;
            }
            // if this was entered already - get out
            if (!Monitor.TryEnter(_notReentrant))
            {
                return;
            }
            
            try
            {
                if (!Wsus.UpdateServer() || Wsus.IsBusy())
                {
                    Logger.Warn("Wsus server is busy");
                    m_TimerInterval = 1200000; // 20 minutes
                    // Returning inside the try still runs the finally block, which sets this
                    // 20-minute interval and restarts the timer.
                    return;
                }
                Wsus.SetLastWSUSSyncTime();
                m_TimerInterval = m_DefaultTimerInterval;

                WsusCommand cmd = null ;
                while (true)
                {
                    cmd = null;

                    lock (m_Commands)
                    {
                        int length = m_Commands.Count;
                        // Uses a snapshot of the count, so each queued command is checked once per
                        // pass. Commands that cannot run go back to the tail in their original
                        // order, and the chosen one stays out of the queue.
                        while (length-- > 0)
                        {
                            cmd = m_Commands.Dequeue();
                            if (cmd.CanRun())
                                break;
                            // we have dequeue and then enqueued
                            // try the other ones, then continue to search for one
                            m_Commands.Enqueue(cmd);
                            cmd = null;                  
                        }                      
                    }            
                    if (cmd == null) 
                        break;             
                    

                    Logger.WarnFormat("=============== START Wsus command : {0}", cmd.Name);
                    // Runs outside the queue lock, so submissions made during a long run,
                    // including a command resubmitting itself, can take the lock.
                    bool success = cmd.Run();
                    if (!success)
                    {
                        Logger.WarnFormat("=============== END   Wsus command : {0}  FAILED with error : {1}", cmd.Name, cmd.LastError);
                    }
                    else
                    {
                        Logger.WarnFormat("=============== END   Wsus command : {0}, completed with Result: {1}", cmd.Name, cmd.LastError);
                    }
                }
                
            }
            finally
            {
                m_Timer.Interval = m_TimerInterval;
                Monitor.Exit(_notReentrant);
                m_Timer.Start();
            }
        }
        internal T GetCommandOfType<T>() where T : WsusCommand
        {
            T resultToTest;
            resultToTest = default(T);
            lock (m_Commands)
            {
                int length = m_Commands.Count;
                // Rotates the whole queue, so its order is unchanged. The match is on the exact
                // runtime type, and if several match, the last one in queue order is returned;
                // default(T) means none was found.
                while (length-- > 0)
                {
                    WsusCommand cmd = m_Commands.Dequeue();
                    if (typeof(T) == cmd.GetType())
                        resultToTest = (T)cmd;

                    m_Commands.Enqueue(cmd);
                }
            }
            return resultToTest;
        }
        
        internal void SubmitCommand(ICommandFactory<WsusCommand> cmdFactory)
        {
            // MakeCommand's result goes straight through; EnqueueCommand ignores null.
            SubmitCommand(cmdFactory.MakeCommand());
        }
        internal void SubmitCommand(WsusCommand cmd)
        {
            EnqueueCommand(cmd);
        }
        private void EnqueueCommand(WsusCommand cmd)
        {
            if (cmd == null)
                return;

            lock (m_Commands)
            {
                int length = m_Commands.Count;
                bool sameCommandFound = false;
                while (length-- > 0)
                {
                    WsusCommand oldCommand = m_Commands.Dequeue();
                    // 0 keeps the old command, 1 drops it in favour of the new one, and -1 keeps
                    // the old one and stops the new one from being added. Any other value drops
                    // the old command too. Every queued command is still compared, so a -1 does
                    // not stop later entries from being dropped.
                    int compare = cmd.CompareTo(oldCommand);
                    if (compare == 0)
                    {
                        // inspect next command
                        m_Commands.Enqueue(oldCommand);
                    }
                    else if (compare == 1)
                    {
                        // replace with the new one, the old one is dropped
                    }
                    else if (compare == -1)
                    {
                        m_Commands.Enqueue(oldCommand);
                        sameCommandFound = true;
                    }
                    
                }
                if (!sameCommandFound)
                {
                    // A new command always goes to the tail, even when it replaces one further
                    // ahead.
                    m_Commands.Enqueue(cmd);
                }
            }
        }
    }
}
