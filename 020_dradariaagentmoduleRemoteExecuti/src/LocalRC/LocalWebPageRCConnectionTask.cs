using dradaria.agent.module.RemoteExecutionModule;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    internal class LocalWebPageRCConnectionTask : LocalRCConnectionTask
    {
        public LocalWebPageRCConnectionTask()
        {
        }
    }

    internal class RemoteWebPageRCConnectionTask : LocalRCConnectionTask
    {
		public RemoteWebPageRCConnectionTask()
		{
		}
    }

    internal class LocalGenericRCConnectionTask : LocalRCConnectionTask
    {
		public LocalGenericRCConnectionTask()
		{
		}
    }
}
