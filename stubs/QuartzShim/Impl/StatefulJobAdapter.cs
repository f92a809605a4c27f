// Part of the Quartz.NET 1.x shim: the Quartz 3 job that runs a 1.x IStatefulJob.
extern alias Quartz3;

using System.Threading.Tasks;
using Q3 = Quartz3::Quartz;

namespace Quartz.Impl
{
    /// <summary>
    /// Quartz 3 runs this for 1.x stateful jobs: one instance of a job at a time.
    /// </summary>
    [Q3.DisallowConcurrentExecution]
    [Q3.PersistJobDataAfterExecution]
    internal sealed class StatefulJobAdapter : Q3.IJob
    {
        public Task Execute(Q3.IJobExecutionContext context)
        {
            StdScheduler.RunJob(context);
            return Task.FromResult(true);
        }
    }
}
