/*
 * Json.NET binding that reads only the error_code key, as an integer.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.UpdateEvent
{
    public class Update
    {
        [JsonProperty(PropertyName = "error_code")]
        public int ErrorCode { get; set; }
    }
}
