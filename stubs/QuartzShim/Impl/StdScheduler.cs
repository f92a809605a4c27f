// Stands in for the Quartz.NET 1.x StdScheduler: each call is handed to a Quartz 3 scheduler.
extern alias Quartz3;

using System;
using System.Collections.Generic;
using Q3 = Quartz3::Quartz;

namespace Quartz.Impl
{
    /// <summary>
    /// A 1.x scheduler over a Quartz 3 one. The 1.x job detail and trigger objects travel in the
    /// Quartz 3 data maps, so a firing job gets back the very objects it was scheduled with.
    /// </summary>
    public class StdScheduler : IScheduler
    {
        internal const string SchedulerKey = "Quartz1.Scheduler";
        internal const string JobDetailKey = "Quartz1.JobDetail";
        internal const string TriggerKey = "Quartz1.Trigger";

        private static readonly object SyncWrap = new object();
        private readonly Q3.IScheduler _inner;

        private StdScheduler(Q3.IScheduler inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// The one wrapper of a Quartz 3 scheduler, kept in the scheduler's own context.
        /// </summary>
        internal static StdScheduler Wrap(Q3.IScheduler inner)
        {
            lock (SyncWrap)
            {
                StdScheduler wrapper;
                if (inner.Context.ContainsKey(SchedulerKey))
                {
                    wrapper = (StdScheduler)inner.Context[SchedulerKey];
                }
                else
                {
                    wrapper = new StdScheduler(inner);
                    inner.Context.Put(SchedulerKey, wrapper);
                }
                return wrapper;
            }
        }

        public string SchedulerName
        {
            get { return _inner.SchedulerName; }
        }

        public bool IsStarted
        {
            get { return _inner.IsStarted; }
        }

        public bool IsShutdown
        {
            get { return _inner.IsShutdown; }
        }

        public void Start()
        {
            _inner.Start().GetAwaiter().GetResult();
        }

        public void StartDelayed(TimeSpan delay)
        {
            _inner.StartDelayed(delay).GetAwaiter().GetResult();
        }

        public void Shutdown(bool waitForJobsToComplete)
        {
            _inner.Shutdown(waitForJobsToComplete).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Adds the job with its first trigger and returns the first fire time. The trigger is
        /// pointed at the job, as in Quartz 1.x.
        /// </summary>
        public DateTime ScheduleJob(JobDetail jobDetail, Trigger trigger)
        {
            trigger.JobName = jobDetail.Name;
            trigger.JobGroup = jobDetail.Group;
            Type adapter = typeof(IStatefulJob).IsAssignableFrom(jobDetail.JobType) ? typeof(StatefulJobAdapter) : typeof(JobAdapter);
            Q3.JobDataMap data = new Q3.JobDataMap();
            data.Put(JobDetailKey, jobDetail);
            Q3.IJobDetail job = Q3.JobBuilder.Create(adapter)
                .WithIdentity(jobDetail.Name, jobDetail.Group)
                .SetJobData(data)
                .Build();
            DateTimeOffset first = _inner.ScheduleJob(job, ToBoundQuartz3(trigger)).GetAwaiter().GetResult();
            return first.UtcDateTime;
        }

        /// <summary>
        /// Adds another trigger for a job that is already stored.
        /// </summary>
        public DateTime ScheduleJob(Trigger trigger)
        {
            DateTimeOffset first = _inner.ScheduleJob(ToBoundQuartz3(trigger)).GetAwaiter().GetResult();
            return first.UtcDateTime;
        }

        public bool DeleteJob(string jobName, string groupName)
        {
            return _inner.DeleteJob(new Q3.JobKey(jobName, groupName)).GetAwaiter().GetResult();
        }

        public JobDetail GetJobDetail(string jobName, string groupName)
        {
            Q3.IJobDetail job = _inner.GetJobDetail(new Q3.JobKey(jobName, groupName)).GetAwaiter().GetResult();
            return job == null ? null : (JobDetail)job.JobDataMap[JobDetailKey];
        }

        public string[] GetJobNames(string groupName)
        {
            var names = new List<string>();
            foreach (Q3.JobKey key in _inner.GetJobKeys(Q3.Impl.Matchers.GroupMatcher<Q3.JobKey>.GroupEquals(groupName)).GetAwaiter().GetResult())
            {
                names.Add(key.Name);
            }
            return names.ToArray();
        }

        public Trigger[] GetTriggersOfJob(string jobName, string groupName)
        {
            var triggers = new List<Trigger>();
            foreach (Q3.ITrigger trigger in _inner.GetTriggersOfJob(new Q3.JobKey(jobName, groupName)).GetAwaiter().GetResult())
            {
                var original = trigger.JobDataMap[TriggerKey] as Trigger;
                if (original != null)
                {
                    triggers.Add(original);
                }
            }
            return triggers.ToArray();
        }

        public void PauseTriggerGroup(string groupName)
        {
            _inner.PauseTriggers(Q3.Impl.Matchers.GroupMatcher<Q3.TriggerKey>.GroupEquals(groupName)).GetAwaiter().GetResult();
        }

        public bool IsTriggerGroupPaused(string groupName)
        {
            return _inner.IsTriggerGroupPaused(groupName).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The live next fire time of a stored trigger; null once it is gone or done.
        /// </summary>
        internal DateTime? GetNextFireTimeUtc(string triggerName, string triggerGroup)
        {
            Q3.ITrigger trigger = _inner.GetTrigger(new Q3.TriggerKey(triggerName, triggerGroup)).GetAwaiter().GetResult();
            if (trigger == null)
            {
                return null;
            }
            DateTimeOffset? next = trigger.GetNextFireTimeUtc();
            return next.HasValue ? next.Value.UtcDateTime : (DateTime?)null;
        }

        /// <summary>
        /// Runs the 1.x job behind a firing Quartz 3 job, with a context built from the objects it
        /// was scheduled with.
        /// </summary>
        internal static void RunJob(Q3.IJobExecutionContext context)
        {
            var jobDetail = (JobDetail)context.JobDetail.JobDataMap[JobDetailKey];
            var trigger = context.Trigger.JobDataMap[TriggerKey] as Trigger;
            StdScheduler scheduler = Wrap(context.Scheduler);
            var job = (IJob)Activator.CreateInstance(jobDetail.JobType);
            DateTime? next = context.NextFireTimeUtc.HasValue ? context.NextFireTimeUtc.Value.UtcDateTime : (DateTime?)null;
            try
            {
                job.Execute(new JobExecutionContext(scheduler, jobDetail, trigger, job, context.FireTimeUtc.UtcDateTime, next));
            }
            catch (Exception e)
            {
                throw new Q3.JobExecutionException(e);
            }
        }

        private Q3.ITrigger ToBoundQuartz3(Trigger trigger)
        {
            Q3.Spi.IOperableTrigger inner = trigger.ToQuartz3();
            inner.JobDataMap.Put(TriggerKey, trigger);
            trigger.Bind(this);
            return inner;
        }
    }
}
