using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Quartz;
using Quartz.Impl;
using dradaria.agent.framework;
using log4net;

namespace QTaskScheduler
{
    /// <summary>
    /// The agent's one task scheduler. Jobs may be scheduled before StartSchedular; they fire only
    /// once it has started, and each firing QTask is handed to the listener given to StartSchedular.
    /// </summary>
    public class QuartzExtended
    {
        private const string SchedulerName = "QTaskScheduler";

        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(QuartzExtended)));
        private static readonly object SyncRootSingleton = new object();
        private static volatile QuartzExtended _instance;

        private readonly object _syncScheduler = new object();
        private IScheduler _scheduler;
        private volatile QJobListener _listener;

        private QuartzExtended()
        {
        }

        public static QuartzExtended Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRootSingleton)
                    {
                        if (_instance == null)
                        {
                            _instance = new QuartzExtended();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The scheduler; a new one (with no jobs) is made after StopSchedular shut the last one down.
        /// </summary>
        public IScheduler Scheduler
        {
            get
            {
                lock (_syncScheduler)
                {
                    if (_scheduler == null || _scheduler.IsShutdown)
                    {
                        var properties = new NameValueCollection();
                        properties["quartz.scheduler.instanceName"] = SchedulerName;
                        _scheduler = new StdSchedulerFactory(properties).GetScheduler();
                    }
                    return _scheduler;
                }
            }
        }

        /// <summary>
        /// Stores the job with all its triggers. A job already stored under the same name and group
        /// is replaced, triggers included, so a new schedule for a task takes the place of the old.
        /// </summary>
        public void ScheduleJob(JobDetail job, Trigger[] triggers)
        {
            if (triggers == null || triggers.Length == 0)
            {
                throw new ArgumentException("A job needs at least one trigger.", "triggers");
            }

            lock (_syncScheduler)
            {
                IScheduler scheduler = Scheduler;
                if (scheduler.GetJobDetail(job.Name, job.Group) != null)
                {
                    scheduler.DeleteJob(job.Name, job.Group);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ScheduleJob: replaced job {0}", job.FullName);
                    }
                }

                scheduler.ScheduleJob(job, triggers[0]);
                for (int i = 1; i < triggers.Length; i++)
                {
                    triggers[i].JobName = job.Name;
                    triggers[i].JobGroup = job.Group;
                    scheduler.ScheduleJob(triggers[i]);
                }
            }
        }

        /// <summary>
        /// Starts firing jobs jobRunTime from now, handing each to the listener.
        /// </summary>
        public void StartSchedular(QJobListener listener, TimeSpan jobRunTime)
        {
            _listener = listener;
            lock (_syncScheduler)
            {
                IScheduler scheduler = Scheduler;
                if (!scheduler.IsStarted)
                {
                    scheduler.StartDelayed(jobRunTime);
                }
            }
            Logger.InfoFormat("StartSchedular: scheduler {0} fires jobs from {1} on", SchedulerName, DateTime.Now.Add(jobRunTime));
        }

        /// <summary>
        /// Shuts the scheduler down and drops the listener; stored jobs are lost.
        /// </summary>
        public void StopSchedular(bool waitForJobsToComplete)
        {
            lock (_syncScheduler)
            {
                if (_scheduler != null && !_scheduler.IsShutdown)
                {
                    _scheduler.Shutdown(waitForJobsToComplete);
                }
                _scheduler = null;
            }
            _listener = null;
            Logger.Info("StopSchedular: scheduler stopped");
        }

        /// <summary>
        /// Job name to the earliest next fire time (UTC) of its triggers, for the jobs of a group
        /// that will fire again.
        /// </summary>
        public Dictionary<String, DateTime> GetAllJobsNextScanTime(string group)
        {
            var result = new Dictionary<String, DateTime>();
            IScheduler scheduler = Scheduler;
            foreach (string jobName in scheduler.GetJobNames(group))
            {
                DateTime? earliest = null;
                foreach (Trigger trigger in scheduler.GetTriggersOfJob(jobName, group))
                {
                    DateTime? next = trigger.GetNextFireTimeUtc();
                    if (next.HasValue && (!earliest.HasValue || next.Value < earliest.Value))
                    {
                        earliest = next;
                    }
                }
                if (earliest.HasValue)
                {
                    result[jobName] = earliest.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Called by a firing QTask. Returns false when there is no listener to take it.
        /// </summary>
        internal bool OnJobFired(JobExecutionContext context)
        {
            QJobListener listener = _listener;
            return listener != null && listener.OnJobFired(context);
        }
    }
}
