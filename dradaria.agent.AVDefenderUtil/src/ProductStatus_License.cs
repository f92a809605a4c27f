/*
 * Wraps a parsed JObject and reads its enabled value as an integer through JsonClassHelper each
 * time the property is accessed, with no caching.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil
{
    //{"license":{"enabled":1,
    public class ProductStatus_License
    {
        private JObject __jobject;

        public ProductStatus_License(JObject obj)
        {
            this.__jobject = obj;
        }

        public int Enabled
        {
            get
            {
                return JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "enabled"));
            }
        }
    }
}
