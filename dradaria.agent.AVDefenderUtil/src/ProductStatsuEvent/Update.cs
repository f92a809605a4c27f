/*
 * Json.NET binding for an error code and two time values, all read as integers.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    //"check":{"error":0,"lastSucceededTime":1559666685,"time":1559746098},
    public class Update
    {
        [JsonProperty(PropertyName = "error")]
        public int Error { get; set; }

        /// <summary>
        /// Both times are int, so a JSON value above 2147483647 cannot be converted and
        /// deserialization fails.
        /// </summary>
        [JsonProperty(PropertyName = "lastSucceededTime")]
        public int LastSucceededTime { get; set; }

        [JsonProperty(PropertyName = "time")]
        public int Time { get; set; }
    }
}
