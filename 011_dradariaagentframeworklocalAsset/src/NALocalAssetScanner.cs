using log4net;
using dradaria.agent.framework;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// The local asset scanner's log, which the collectors of this assembly write their summary
    /// and warning lines to.
    /// </summary>
    public class NALocalAssetScanner
    {
        public static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(NALocalAssetScanner)));
    }
}
