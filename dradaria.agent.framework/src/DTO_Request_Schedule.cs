using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// One schedule of a task request: its type (Keys.SCHEDULER_RUN_ONCE, SCHEDULER_RUN_ONCE_LATER,
    /// SCHEDULER_RECURRING, ...), the cron expression for repeated runs, and the UTC time after
    /// which the schedule no longer fires (null for no end).
    /// </summary>
    [Serializable]
    public class DTO_Request_Schedule
    {
        private string scheduleType;
        private string scheduleValue;
        private DateTime? scheduleExpiry;

        public DTO_Request_Schedule(string scheduleType, string scheduleValue, DateTime? scheduleExpiry)
        {
            this.scheduleType = scheduleType;
            this.scheduleValue = scheduleValue;
            this.scheduleExpiry = scheduleExpiry;
        }

        public string ScheduleType
        {
            get { return this.scheduleType; }
        }

        /// <summary>
        /// Cron expression; empty for run-once schedules.
        /// </summary>
        public string ScheduleValue
        {
            get { return this.scheduleValue; }
        }

        public DateTime? ScheduleExpiry
        {
            get { return this.scheduleExpiry; }
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}] until {2}", this.scheduleType, this.scheduleValue,
                this.scheduleExpiry.HasValue ? this.scheduleExpiry.Value.ToString("u") : "-");
        }
    }
}
