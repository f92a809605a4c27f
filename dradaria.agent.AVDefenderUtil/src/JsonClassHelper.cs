using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil
{
    /// <summary>
    /// Readers used by the JObject wrapper classes. A missing or JSON null member reads as null;
    /// ReadInteger, which has no null, throws for it.
    /// </summary>
    internal static class JsonClassHelper
    {
        public delegate K ValueReader<K>(JToken token);

        public static T GetJToken<T>(JObject obj, string field) where T : JToken
        {
            JToken value;
            if (obj == null || !obj.TryGetValue(field, out value) || value.Type == JTokenType.Null)
            {
                return null;
            }
            return (T)value;
        }

        /// <summary>
        /// Only JSON strings are read; any other value throws InvalidCastException, which
        /// QuarantineItem.Error relies on to fall back to ReadInteger.
        /// </summary>
        public static string ReadString(JToken token)
        {
            JValue value = token as JValue;
            if (value == null)
            {
                return null;
            }
            return (string)value.Value;
        }

        public static int ReadInteger(JToken token)
        {
            JValue value = token as JValue;
            if (value == null)
            {
                throw new JsonSerializationException("Integer value is missing.");
            }
            return Convert.ToInt32(value.Value);
        }

        /// <summary>
        /// Wraps a JSON object in T through T's constructor taking a JObject.
        /// </summary>
        public static T ReadStronglyTypedObject<T>(JToken token) where T : class
        {
            JObject value = token as JObject;
            if (value == null)
            {
                return null;
            }
            return (T)Activator.CreateInstance(typeof(T), new object[] { value });
        }

        /// <summary>
        /// Builds an array of type's element type, each element read by reader; nested arrays
        /// recurse.
        /// </summary>
        public static Array ReadArray<K>(JArray jArray, ValueReader<K> reader, Type type)
        {
            if (jArray == null)
            {
                return null;
            }
            Type elementType = type.GetElementType();
            Array result = Array.CreateInstance(elementType, jArray.Count);
            for (int i = 0; i < jArray.Count; i++)
            {
                if (elementType.IsArray)
                {
                    result.SetValue(ReadArray<K>(jArray[i] as JArray, reader, elementType), i);
                }
                else
                {
                    result.SetValue(reader(jArray[i]), i);
                }
            }
            return result;
        }
    }
}
