/*
 * Json.NET binding whose only mapped key, data, holds the payload.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.Quarantine
{
    public class Response
    {
        [JsonProperty(PropertyName = "data")]
        public Data Data { get; set; }
    }
}
