/*
 * Keeps one process-wide map from collector type to builder, and produces collectors from it on
 * request. Builders are added through RegisterAssetCollectorBuilder, and each Get call asks the
 * matching builder for a new collector rather than returning a stored one. Registration and
 * building all lock on the dictionary itself, so they can run from different threads.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.AssetDiscovery
{
    public class AssetDiscoFactory
    {
        /// <summary>
        /// Read without the lock first and checked again inside it (double-checked locking);
        /// volatile keeps a thread from seeing the field set before construction has finished.
        /// </summary>
        private static volatile AssetDiscoFactory _Instance;
        private static object syncRoot = new System.Object();

        public static AssetDiscoFactory Instance
        {
            get 
            {
                if (_Instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_Instance == null)
                            _Instance = new AssetDiscoFactory();
                    }
                }
                return _Instance;
            }
        }

        private Dictionary<AssetCollectorType, IAssetCollectorBuilder> _AssetBuilders;

        private AssetDiscoFactory()
        {
            _AssetBuilders = new Dictionary<AssetCollectorType, IAssetCollectorBuilder>();
        }

        public enum AssetCollectorType
        {
            WsusPatchInfo,
            WsusPatchesNeeded,
            SnmpProbe,
            PortProbe,
            Backup,
            WsusScanner,
            VMwareProbe
        }

        /// <summary>
        /// The first builder registered for a type wins; a later builder with the same
        /// CollectorType is silently ignored.
        /// </summary>
        public void RegisterAssetCollectorBuilder(IAssetCollectorBuilder builder)
        {
            lock (_AssetBuilders)
            {
                if (!_AssetBuilders.ContainsKey(builder.CollectorType))
                {
                    _AssetBuilders[builder.CollectorType] = builder;
                }
            }
        }

        /// <summary>
        /// Builds one collector per registered builder, in the dictionary's enumeration order.
        /// </summary>
        public List<IAssetCollector> GetAssetCollectors()
        {
            List<IAssetCollector> assetCollectors = new List<IAssetCollector>();
            lock (_AssetBuilders)
            {
                foreach (IAssetCollectorBuilder builder in _AssetBuilders.Values)
                {
                    assetCollectors.Add(builder.BuildAssetCollector());
                }
            }
            return assetCollectors;
        }

        /// <summary>
        /// Unknown types are skipped. Results keep the input order, and a repeated type yields
        /// separate instances. The nested GetAssetCollector call takes the same lock again on the
        /// same thread, which Monitor allows.
        /// </summary>
        public List<IAssetCollector> GetAssetCollectors(IEnumerable<AssetCollectorType> collectorTypes)
        {
            List<IAssetCollector> assetCollectors = new List<IAssetCollector>();
            lock (_AssetBuilders)
            {
                foreach (AssetCollectorType ct in collectorTypes)
                {
                    IAssetCollector collector = GetAssetCollector(ct);
                    if (collector != null)
                    {
                        assetCollectors.Add(collector);
                    }
                }
            }
            return assetCollectors;
        }

        /// <summary>
        /// Returns null when no builder is registered for the type.
        /// </summary>
        public IAssetCollector GetAssetCollector(AssetCollectorType collectType)
        {
            IAssetCollector retVal = null;
            lock (_AssetBuilders)
            {
                if (_AssetBuilders.ContainsKey(collectType))
                {
                    retVal = _AssetBuilders[collectType].BuildAssetCollector();
                }
            }
            return retVal;
        }
    }
}
