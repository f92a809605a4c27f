/*
 * Serializable generic value pair holding a host and its version in public, mutable fields.
 */
using System;

namespace dradaria.agent.framework.Communication.APC
{
    [Serializable]
    public struct HostVersionPair<K, V>
    {
        public K Host;
        public V Version;

        public HostVersionPair(K host, V version)
        {
            this.Host = host;
            this.Version = version;
        }
    }
}
