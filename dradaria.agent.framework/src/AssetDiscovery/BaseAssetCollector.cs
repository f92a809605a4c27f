/*
 * Base for asset collectors: it keeps the collector type passed to its constructor and exposes it
 * read-only, while each subclass supplies its own GetAssetDiscoData returning a T_CimHolder.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    public abstract class BaseAssetCollector : IAssetCollector
    {
        private AssetDiscoFactory.AssetCollectorType _CollectorType;

        protected BaseAssetCollector(AssetDiscoFactory.AssetCollectorType collectorType)
        {
            _CollectorType = collectorType;
        }

        public abstract T_CimHolder GetAssetDiscoData();

        /// <summary>
        /// Returns the collector type
        /// </summary>
        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get
            {
                return _CollectorType;
            }
        }

    }
}
