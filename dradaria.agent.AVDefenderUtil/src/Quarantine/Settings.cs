using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.Quarantine
{
    /// <summary>
    /// The part of the quarantine that was asked for: Count items from Offset on.
    /// </summary>
    public class Settings
    {
        [JsonProperty(PropertyName = "offset")]
        public int Offset { get; set; }

        [JsonProperty(PropertyName = "count")]
        public int Count { get; set; }
    }
}
