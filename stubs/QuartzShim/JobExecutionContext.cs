// Stands in for the Quartz.NET 1.x JobExecutionContext handed to a firing job.
using System;

namespace Quartz
{
    /// <summary>
    /// What a job is told when it fires: its detail, the trigger that fired, the scheduler and
    /// the fire times.
    /// </summary>
    public class JobExecutionContext
    {
        public JobExecutionContext(IScheduler scheduler, JobDetail jobDetail, Trigger trigger, IJob jobInstance,
            DateTime fireTimeUtc, DateTime? nextFireTimeUtc)
        {
            Scheduler = scheduler;
            JobDetail = jobDetail;
            Trigger = trigger;
            JobInstance = jobInstance;
            FireTimeUtc = fireTimeUtc;
            NextFireTimeUtc = nextFireTimeUtc;
        }

        public IScheduler Scheduler { get; private set; }

        public JobDetail JobDetail { get; private set; }

        public Trigger Trigger { get; private set; }

        public IJob JobInstance { get; private set; }

        public DateTime FireTimeUtc { get; private set; }

        public DateTime? NextFireTimeUtc { get; private set; }
    }
}
