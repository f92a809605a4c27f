using Quartz;

namespace QTaskScheduler
{
    /// <summary>
    /// Receives the scheduled jobs when they fire. QuartzExtended hands every firing QTask to the
    /// listener given to StartSchedular, which raises NewTriggerReceived with the job's context.
    /// </summary>
    public class QJobListener
    {
        public delegate void NewTriggerReceivedEventHandler(JobExecutionContext context);

        public event NewTriggerReceivedEventHandler NewTriggerReceived;

        /// <summary>
        /// Raises NewTriggerReceived for a fired job. Returns false when nobody subscribed.
        /// </summary>
        public bool OnJobFired(JobExecutionContext context)
        {
            NewTriggerReceivedEventHandler handler = NewTriggerReceived;
            if (handler == null)
            {
                return false;
            }
            handler(context);
            return true;
        }
    }
}
