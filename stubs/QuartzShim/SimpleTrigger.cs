// Stands in for the Quartz.NET 1.x SimpleTrigger: fires once at its start time.
extern alias Quartz3;

using System;
using Q3 = Quartz3::Quartz;

namespace Quartz
{
    /// <summary>
    /// A trigger that fires once, at StartTimeUtc.
    /// </summary>
    public class SimpleTrigger : Trigger
    {
        public SimpleTrigger()
        {
        }

        public SimpleTrigger(string name, string group, DateTime startTimeUtc) : base(name, group, null, null)
        {
            StartTimeUtc = startTimeUtc;
        }

        protected override Q3.Impl.Triggers.AbstractTrigger CreateQuartz3Trigger()
        {
            return new Q3.Impl.Triggers.SimpleTriggerImpl { RepeatCount = 0, RepeatInterval = TimeSpan.Zero };
        }
    }
}
