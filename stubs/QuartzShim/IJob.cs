// Stands in for the Quartz.NET 1.x job interface; the shim runs it from a Quartz 3 job.
namespace Quartz
{
    /// <summary>
    /// A unit of work the scheduler runs when one of the job's triggers fires.
    /// </summary>
    public interface IJob
    {
        void Execute(JobExecutionContext context);
    }
}
