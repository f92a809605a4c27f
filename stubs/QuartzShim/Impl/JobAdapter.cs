// Part of the Quartz.NET 1.x shim: the Quartz 3 job that runs a 1.x IJob.
extern alias Quartz3;

using System.Threading.Tasks;
using Q3 = Quartz3::Quartz;

namespace Quartz.Impl
{
    /// <summary>
    /// Quartz 3 runs this for every 1.x job; it hands the firing on to the 1.x job.
    /// </summary>
    internal sealed class JobAdapter : Q3.IJob
    {
        public Task Execute(Q3.IJobExecutionContext context)
        {
            StdScheduler.RunJob(context);
            return Task.FromResult(true);
        }
    }
}
