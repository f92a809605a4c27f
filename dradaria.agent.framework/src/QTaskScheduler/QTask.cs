using Quartz;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace QTaskScheduler
{
    /// <summary>
    /// The job every QSchedulerUtil schedule runs. It carries nothing itself: the task id and the
    /// request sit in the job's JobDataMap, and the firing is handed to QuartzExtended's listener.
    /// </summary>
    public class QTask : IJob
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(QTask)));

        public void Execute(JobExecutionContext context)
        {
            object taskId = context.JobDetail.JobDataMap[QSchedulerUtil.JobDataMap_TaskID];
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("TaskID:{0}, QTask fired at {1} UTC, group {2}, next fire {3}", taskId,
                    context.FireTimeUtc, context.JobDetail.Group,
                    context.NextFireTimeUtc.HasValue ? context.NextFireTimeUtc.Value.ToString() : "none");
            }

            if (!QuartzExtended.Instance.OnJobFired(context))
            {
                Logger.WarnFormat("TaskID:{0}, QTask fired but no listener took it", taskId);
            }
        }
    }
}
