using System;
using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.controller
{
    /// <summary>
    /// The agent's IPC service ("AgentIpcChannel", object "RemotingObject"): local tools read the
    /// agent's task tables and the next run times of its scheduled tasks through it. The tables
    /// are copies; the DTORequests in them are serialized to the caller.
    /// </summary>
    public class RemotingObject : MarshalByRefObject
    {
        public Hashtable GetScanTaskTable()
        {
            return Copy(Handler.GetScanTaskTable());
        }

        public Hashtable GetActionTaskTable()
        {
            return Copy(Handler.GetActionTaskTable());
        }

        public Hashtable GetAssetTaskTable()
        {
            return Copy(Handler.GetAssetTaskTable());
        }

        public Hashtable GetInterfaceTaskTable()
        {
            return Copy(Handler.GetInterfaceTaskTable());
        }

        public Hashtable GetVeritasDiscoTaskTable()
        {
            return Copy(Handler.GetVeritasDiscoTaskTable());
        }

        public Hashtable GetRemoteTaskTable()
        {
            return Copy(RemoteHandler.GetTaskTable());
        }

        public Dictionary<string, DateTime> GetNextExecutionTime()
        {
            return RemoteHandler.GetNextExecutionTime();
        }

        /// <summary>
        /// Number of busy workers of the scan-task pool and of the remote-task pool.
        /// </summary>
        public int[] GetBusyThreadCounts()
        {
            SharedObjects shared = SharedObjects.instance;
            return new int[]
            {
                shared.taskThreadPool == null ? 0 : shared.taskThreadPool.BusyCount,
                shared.remoteTaskThreadPool == null ? 0 : shared.remoteTaskThreadPool.BusyCount
            };
        }

        private static TaskHandler Handler
        {
            get
            {
                TaskHandler handler = SharedObjects.instance.taskHandler;
                if (handler == null)
                {
                    throw new InvalidOperationException("The agent has not started its task handler.");
                }
                return handler;
            }
        }

        private static RemoteTaskHandler RemoteHandler
        {
            get
            {
                RemoteTaskHandler handler = SharedObjects.instance.remoteTaskHandler;
                if (handler == null)
                {
                    throw new InvalidOperationException("The agent has not started its remote task handler.");
                }
                return handler;
            }
        }

        private static Hashtable Copy(Hashtable table)
        {
            lock (table)
            {
                return (Hashtable)table.Clone();
            }
        }
    }
}
