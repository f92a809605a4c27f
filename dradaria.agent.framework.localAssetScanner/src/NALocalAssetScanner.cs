using System;
using System.Collections.Generic;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// The asset discovery module (service 8000): runs the collectors registered with
    /// AssetDiscoFactory for the job and returns their tables as the asset data of this machine.
    /// Its log is the one the collectors of this assembly write their summary and warning lines to.
    /// </summary>
    public class NALocalAssetScanner : NBaseModule, IDTORequestProvider
    {
        public static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(NALocalAssetScanner)));

        /// <summary>
        /// The job the worker thread runs; the collectors are built on that thread.
        /// </summary>
        [ThreadStatic]
        private static DTORequest currentRequest;

        public NALocalAssetScanner()
        {
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new SolraBex.SolraBexBuilder(this));
        }

        public DTORequest RequestDTO
        {
            get { return currentRequest; }
        }

        public override DTOResponse Execute(DTORequest taskParameter)
        {
            currentRequest = taskParameter;
            List<T_CimData> tables = new List<T_CimData>();
            List<string> errors = new List<string>();
            foreach (IAssetCollector collector in AssetDiscoFactory.Instance.GetAssetCollectors())
            {
                T_CimHolder holder = collector.GetAssetDiscoData();
                tables.AddRange(holder.CimDataArray);
                if (!String.IsNullOrEmpty(holder.ErrorMessage))
                {
                    errors.Add(collector.CollectorType + ": " + holder.ErrorMessage);
                }
            }
            if (logger.IsInfoEnabled) logger.InfoFormat("Asset job {0}: {1} tables, {2} errors.", taskParameter.TaskID, tables.Count, errors.Count);

            T_AssetData asset = CimHelper.CreateLocalAssetData(tables.ToArray(), null);
            DTOResponse response = new DTOResponse(new T_AssetData[] { asset }, taskParameter.TaskID, taskParameter.getSufStr().Contains("Simple"));
            response.SchedulerType = taskParameter.getScheduler();
            response.setErrorMessage(String.Join(" ", errors.ToArray()));
            return response;
        }
    }
}
