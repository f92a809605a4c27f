// Stands in for the Quartz.NET 1.x ISchedulerFactory.
namespace Quartz
{
    /// <summary>
    /// Gives out schedulers.
    /// </summary>
    public interface ISchedulerFactory
    {
        IScheduler GetScheduler();
    }
}
