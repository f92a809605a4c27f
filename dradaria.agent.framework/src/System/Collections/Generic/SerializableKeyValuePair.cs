using System;
using System.Collections.Generic;

namespace System.Collections.Generic
{
    /// <summary>
    /// Serializable version of KeyValuePair with Key and Value properties
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    [Serializable]
    public class SerializableKeyValuePair<TKey, TValue>
    {
        /// <summary>
        /// Public fields with a parameterless constructor, so serializers can set Key and Value;
        /// KeyValuePair's read-only properties do not allow this.
        /// </summary>
        public TKey Key;
        public TValue Value;

        public SerializableKeyValuePair()
        {

        }

        public SerializableKeyValuePair(TKey key, TValue value)
        {
            this.Key = key;
            this.Value = value;
        }
    }
}
