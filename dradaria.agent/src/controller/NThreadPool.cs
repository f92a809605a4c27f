using System;
using System.Collections.Generic;
using dradaria.agent.framework;

namespace dradaria.agent.controller
{
    /// <summary>
    /// A fixed set of worker threads, one task each at a time. getWorkerThread hands out an idle
    /// worker, or null when all are busy (the caller then tries again on its next pass).
    /// </summary>
    public class NThreadPool
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NThreadPool)));

        private readonly string name;
        private readonly List<NWorkerThread> workers = new List<NWorkerThread>();
        private bool closed;

        public NThreadPool(int threadCount, string name)
        {
            this.name = name;
            if (threadCount < 1)
            {
                threadCount = 1;
            }
            for (int i = 0; i < threadCount; i++)
            {
                this.workers.Add(new NWorkerThread(string.Format("{0}-{1}", name, i + 1)));
            }
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("NThreadPool {0}: {1} worker threads started.", name, threadCount); }
        }

        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Number of workers running a task now.
        /// </summary>
        public int BusyCount
        {
            get
            {
                lock (this.workers)
                {
                    return this.workers.FindAll(w => w.IsBusy).Count;
                }
            }
        }

        /// <summary>
        /// An idle worker, reserved for the caller until its task ends; null when every worker is
        /// busy or the pool is closed.
        /// </summary>
        public NWorkerThread getWorkerThread()
        {
            lock (this.workers)
            {
                if (this.closed)
                {
                    return null;
                }
                foreach (NWorkerThread worker in this.workers)
                {
                    if (worker.TryReserve())
                    {
                        return worker;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Stops every worker; a running task is given 30 seconds to end.
        /// </summary>
        public void Close()
        {
            lock (this.workers)
            {
                this.closed = true;
            }
            foreach (NWorkerThread worker in this.workers)
            {
                worker.Close();
            }
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("NThreadPool {0}: closed.", this.name); }
        }
    }
}
