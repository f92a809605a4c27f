// Stands in for the Quartz.NET 1.x CronTrigger: fires on a cron expression in local time.
extern alias Quartz3;

using System;
using Q3 = Quartz3::Quartz;

namespace Quartz
{
    /// <summary>
    /// A trigger that fires at the times a cron expression names, between its start and end time.
    /// </summary>
    public class CronTrigger : Trigger
    {
        public CronTrigger(string name, string group, string jobName, string jobGroup, string cronExpression)
            : base(name, group, jobName, jobGroup)
        {
            CronExpressionString = cronExpression;
        }

        public CronTrigger(string name, string group, string jobName, string jobGroup, DateTime startTimeUtc,
            DateTime? endTimeUtc, string cronExpression) : base(name, group, jobName, jobGroup)
        {
            StartTimeUtc = startTimeUtc;
            EndTimeUtc = endTimeUtc;
            CronExpressionString = cronExpression;
        }

        private string _cronExpression;

        /// <summary>
        /// The cron expression; an invalid one is rejected when it is set, as in Quartz 1.x.
        /// </summary>
        public string CronExpressionString
        {
            get { return _cronExpression; }
            set
            {
                Q3.CronExpression.ValidateExpression(value);
                _cronExpression = value;
            }
        }

        protected override Q3.Impl.Triggers.AbstractTrigger CreateQuartz3Trigger()
        {
            return new Q3.Impl.Triggers.CronTriggerImpl { CronExpressionString = _cronExpression, TimeZone = TimeZoneInfo.Local };
        }
    }
}
