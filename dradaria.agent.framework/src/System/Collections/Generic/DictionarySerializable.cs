/*
 * Makes a Dictionary that XmlSerializer can write and read. WriteXml emits all entries as one
 * serialized list of SerializableKeyValuePair items inside the element the serializer opened, and
 * ReadXml reads that list back and adds each pair.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace System.Collections.Generic
{
    [Serializable]
    public class DictionarySerializable<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // An empty wrapper element has no end element, so after stepping past it the method
            // returns without calling ReadEndElement.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            var serializer = new XmlSerializer(typeof(List<SerializableKeyValuePair<TKey, TValue>>), new Type[] { typeof(SerializableKeyValuePair<TKey, TValue>) });
            var pairs = serializer.Deserialize(reader) as List<SerializableKeyValuePair<TKey, TValue>>;
            if (pairs == null)
                return;

            foreach (var pair in pairs)
            {
                // Add throws on a duplicate key, so XML that repeats a key fails to load.
                base.Add(pair.Key, pair.Value);
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var serializer = new XmlSerializer(typeof(List<SerializableKeyValuePair<TKey, TValue>>), new Type[] { typeof(SerializableKeyValuePair<TKey, TValue>) });
            var pairs = new List<SerializableKeyValuePair<TKey, TValue>>();
            foreach (var key in Keys)
            {
                pairs.Add(new SerializableKeyValuePair<TKey, TValue>(key, base[key]));
            }
            serializer.Serialize(writer, pairs);
        }
    }
}
