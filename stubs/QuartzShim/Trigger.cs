// Stands in for the Quartz.NET 1.x Trigger; fire times are computed by Quartz 3.
extern alias Quartz3;

using System;
using Q3 = Quartz3::Quartz;

namespace Quartz
{
    /// <summary>
    /// When a job fires. Before it is scheduled a trigger computes its fire times from its own
    /// settings; once scheduled, GetNextFireTimeUtc reads the live state from the scheduler.
    /// </summary>
    public abstract class Trigger
    {
        private string _group = SchedulerConstants.DefaultGroup;
        private string _jobGroup = SchedulerConstants.DefaultGroup;
        private Impl.StdScheduler _boundScheduler;

        protected Trigger()
        {
            StartTimeUtc = DateTime.UtcNow;
        }

        protected Trigger(string name, string group, string jobName, string jobGroup) : this()
        {
            Name = name;
            Group = group;
            JobName = jobName;
            JobGroup = jobGroup;
        }

        public string Name { get; set; }

        public string Group
        {
            get { return _group; }
            set { _group = string.IsNullOrEmpty(value) ? SchedulerConstants.DefaultGroup : value; }
        }

        public string JobName { get; set; }

        public string JobGroup
        {
            get { return _jobGroup; }
            set { _jobGroup = string.IsNullOrEmpty(value) ? SchedulerConstants.DefaultGroup : value; }
        }

        public DateTime StartTimeUtc { get; set; }

        public DateTime? EndTimeUtc { get; set; }

        /// <summary>
        /// Misfire instruction number; Quartz 3 uses the same numbers for simple and cron triggers.
        /// </summary>
        public int MisfireInstruction { get; set; }

        /// <summary>
        /// The next time the trigger fires, or null when it is not scheduled or will not fire again.
        /// </summary>
        public DateTime? GetNextFireTimeUtc()
        {
            if (_boundScheduler == null)
            {
                return null;
            }
            return _boundScheduler.GetNextFireTimeUtc(Name, Group);
        }

        /// <summary>
        /// The first time after afterTimeUtc (now when null) at which the trigger fires.
        /// </summary>
        public DateTime? GetFireTimeAfter(DateTime? afterTimeUtc)
        {
            DateTimeOffset? after = afterTimeUtc.HasValue ? ToOffset(afterTimeUtc.Value) : (DateTimeOffset?)null;
            DateTimeOffset? next = ToQuartz3().GetFireTimeAfter(after);
            return next.HasValue ? next.Value.UtcDateTime : (DateTime?)null;
        }

        /// <summary>
        /// Builds the Quartz 3 trigger with the same identity, times and misfire instruction.
        /// </summary>
        internal Q3.Spi.IOperableTrigger ToQuartz3()
        {
            Q3.Impl.Triggers.AbstractTrigger trigger = CreateQuartz3Trigger();
            trigger.Name = Name;
            trigger.Group = Group;
            trigger.JobName = JobName;
            trigger.JobGroup = JobGroup;
            trigger.StartTimeUtc = ToOffset(StartTimeUtc);
            trigger.EndTimeUtc = EndTimeUtc.HasValue ? ToOffset(EndTimeUtc.Value) : (DateTimeOffset?)null;
            trigger.MisfireInstruction = MisfireInstruction;
            return trigger;
        }

        internal void Bind(Impl.StdScheduler scheduler)
        {
            _boundScheduler = scheduler;
        }

        protected abstract Q3.Impl.Triggers.AbstractTrigger CreateQuartz3Trigger();

        /// <summary>
        /// Local times are converted; unspecified times are taken as UTC, as the 1.x API did.
        /// </summary>
        internal static DateTimeOffset ToOffset(DateTime time)
        {
            DateTime utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            return new DateTimeOffset(utc);
        }
    }
}
