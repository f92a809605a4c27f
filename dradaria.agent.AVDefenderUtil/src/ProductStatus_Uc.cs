/*
 * Wraps a parsed JObject for one status section and reads the enabled, id and installed keys as
 * integers through JsonClassHelper. There is no caching: every access performs a fresh lookup
 * against the JObject, which is held by reference.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace dradaria.agent.AVDefenderUtil
{
    //"uc":{"enabled":1,"id":321,"installed":1
    public class ProductStatus_Uc
    {
        private JObject __jobject;

        public ProductStatus_Uc(JObject obj)
        {
            this.__jobject = obj;
        }

        /// <summary>
        /// Same lookup pattern as Id and Installed, differing only in the key name.
        /// </summary>
        public int Enabled
        {
            get
            {
                return JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "enabled"));
            }
        }
        public int Id
        {
            get
            {
                return JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "id"));
            }
        }

        public int Installed
        {
            get
            {
                return JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "installed"));
            }
        }
    }
}
