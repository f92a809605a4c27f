// Stands in for the Quartz.NET 1.x CronExpression: the fire times of a cron expression in local time.
extern alias Quartz3;

using System;
using Q3 = Quartz3::Quartz;

namespace Quartz
{
    /// <summary>
    /// A cron expression, read in local time like CronTrigger; Quartz 3 computes its times.
    /// </summary>
    public class CronExpression
    {
        private readonly Q3.CronExpression _expression;

        public CronExpression(string cronExpression)
        {
            _expression = new Q3.CronExpression(cronExpression) { TimeZone = TimeZoneInfo.Local };
        }

        /// <summary>
        /// The first time after afterTimeUtc that the expression names, or null when there is none.
        /// </summary>
        public DateTime? GetTimeAfter(DateTime afterTimeUtc)
        {
            DateTimeOffset? next = _expression.GetTimeAfter(new DateTimeOffset(DateTime.SpecifyKind(afterTimeUtc, DateTimeKind.Utc)));
            return next.HasValue ? next.Value.UtcDateTime : (DateTime?)null;
        }
    }
}
