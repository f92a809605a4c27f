/*
 * Wraps the "modules" JSON object and reads its aph, license and uc members on each property
 * access instead of deserializing once.
 */
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil
{
    //"modules":{"aph":{...},"license":{...},"uc":{...}
    public class ProductStatus_Modules
    {
        private JObject __jobject;

        public ProductStatus_Modules(JObject obj)
        {
            this.__jobject = obj;
        }

        public ProductStatus_Aph Aph
        {
            get
            {
                // A missing or JSON null member, or a null wrapped object, yields null; otherwise
                // each access builds a new wrapper through that type's JObject constructor.
                return JsonClassHelper.ReadStronglyTypedObject<ProductStatus_Aph>(JsonClassHelper.GetJToken<JObject>(__jobject, "aph"));
            }
        }

        public ProductStatus_License License
        {
            get
            {
                return JsonClassHelper.ReadStronglyTypedObject<ProductStatus_License>(JsonClassHelper.GetJToken<JObject>(__jobject, "license"));
            }
        }

        public ProductStatus_Uc Uc
        {
            get
            {
                return JsonClassHelper.ReadStronglyTypedObject<ProductStatus_Uc>(JsonClassHelper.GetJToken<JObject>(__jobject, "uc"));
            }
        }
    }
}
