// Stands in for the Quartz.NET 1.x stateful job marker; such jobs never run concurrently.
namespace Quartz
{
    /// <summary>
    /// A job of which only one instance runs at a time.
    /// </summary>
    public interface IStatefulJob : IJob
    {
    }
}
