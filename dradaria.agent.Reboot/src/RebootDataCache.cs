/*
 * Keeps one process-wide store of reboot data keyed by RebootDataType, reached only through
 * Instance, so all callers share the same dictionary.
 */
using System.Collections.Generic;
using dradaria.agent.framework.util;

namespace dradaria.agent.Reboot
{
    public class RebootDataCache
    {
        /// <summary>
        /// Built during type initialization; the private constructor blocks any other instance.
        /// </summary>
        private static readonly RebootDataCache instance = new RebootDataCache();
        public static RebootDataCache Instance
        {
            get
            {
                return instance;
            }
        }

        private DictionarySerializable<RebootDataType, RebootData>
           cachedRebootData;

        /// <summary>
        /// Returns the live field, so changes made by one caller are seen by all.
        /// </summary>
        public DictionarySerializable<RebootDataType, RebootData> CachedRebootData
        {
            get
            {
                return cachedRebootData;
            }
        }

        private RebootDataCache() {
            cachedRebootData = new DictionarySerializable<RebootDataType, RebootData>();
        }
    }
}
