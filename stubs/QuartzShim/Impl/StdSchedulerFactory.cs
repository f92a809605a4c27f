// Stands in for the Quartz.NET 1.x StdSchedulerFactory; the scheduler is made by Quartz 3.
extern alias Quartz3;

using System.Collections.Specialized;
using Q3 = Quartz3::Quartz;

namespace Quartz.Impl
{
    /// <summary>
    /// Makes the scheduler named by the properties (quartz.scheduler.instanceName); asking twice
    /// for the same name gives the same scheduler until it is shut down, as in Quartz 1.x.
    /// </summary>
    public class StdSchedulerFactory : ISchedulerFactory
    {
        private readonly Q3.Impl.StdSchedulerFactory _factory;

        static StdSchedulerFactory()
        {
            // Quartz 1.x ran its scheduler threads in the background; Quartz 3's keep an unloading
            // application domain waiting, so every scheduler is shut down with the domain.
            System.AppDomain.CurrentDomain.DomainUnload += delegate
            {
                foreach (Q3.IScheduler scheduler in new Q3.Impl.StdSchedulerFactory().GetAllSchedulers().GetAwaiter().GetResult())
                {
                    scheduler.Shutdown(false).GetAwaiter().GetResult();
                }
            };
        }

        public StdSchedulerFactory()
        {
            _factory = new Q3.Impl.StdSchedulerFactory();
        }

        public StdSchedulerFactory(NameValueCollection properties)
        {
            _factory = new Q3.Impl.StdSchedulerFactory(properties);
        }

        public IScheduler GetScheduler()
        {
            Q3.IScheduler inner = _factory.GetScheduler().GetAwaiter().GetResult();
            return StdScheduler.Wrap(inner);
        }
    }
}
