/*
 * Three connection task types, all built the same way: each Execute passes the task's parameter
 * table unchanged to the inherited SubmitTunnelProperties and returns its result. The types differ
 * only by class, so code that picks a task by its type still reaches the same submission path.
 */
using System.Collections;
using dradaria.agent.module.RemoteExecutionModule;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    internal class LocalWebPageRCConnectionTask : LocalRCConnectionTask
    {
        public LocalWebPageRCConnectionTask()
        {
        }

        /// <summary>
        /// The whole Hashtable goes through as received; no keys are read, checked or added here.
        /// </summary>
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            return SubmitTunnelProperties(taskParameter);
        }
    }

    internal class RemoteWebPageRCConnectionTask : LocalRCConnectionTask
    {
		public RemoteWebPageRCConnectionTask()
		{
		}

		/// <summary>
		/// Same delegation as the local web page task; only the class differs.
		/// </summary>
		public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
		{
			return SubmitTunnelProperties(taskParameter);
		}
    }

    internal class LocalGenericRCConnectionTask : LocalRCConnectionTask
    {
		public LocalGenericRCConnectionTask()
		{
		}

		/// <summary>
		/// Same delegation again; the parameter table is forwarded untouched.
		/// </summary>
		public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
		{
			return SubmitTunnelProperties(taskParameter);
		}
    }
}
