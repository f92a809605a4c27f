/*
 * Wraps a JObject and reads each field through JsonClassHelper on every property access. Values
 * therefore reflect the wrapped object at the time of the read, and nothing is checked when the
 * item is constructed.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace dradaria.agent.AVDefenderUtil
{
    public class QuarantineItem
    {
        private JObject __jobject;

        public QuarantineItem(JObject obj)
        {
            __jobject = obj;
        }

        public string Error
        {
            get
            {
                string error = string.Empty;
                // Tries reading "error" as a string first and, if that throws, reads the same
                // token as an integer and converts it to text, so the value may be either a JSON
                // string or a number.
                try
                {
                    error = JsonClassHelper.ReadString(JsonClassHelper.GetJToken<JValue>(__jobject, "error"));
                }
                catch (Exception)
                {
                    error = JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "error")).ToString();
                }
                return error;
            }
        }

        public string Id
        {
            get
            {
                return JsonClassHelper.ReadString(JsonClassHelper.GetJToken<JValue>(__jobject, "id"));
            }
        }

        public string Path
        {
            get
            {
                return JsonClassHelper.ReadString(JsonClassHelper.GetJToken<JValue>(__jobject, "path"));
            }
        }

        public string Threat
        {
            get
            {
                return JsonClassHelper.ReadString(JsonClassHelper.GetJToken<JValue>(__jobject, "threat"));
            }
        }
    }
}
