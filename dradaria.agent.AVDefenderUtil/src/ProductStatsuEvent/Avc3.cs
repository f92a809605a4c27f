using System;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    /// <summary>
    /// Status of one component location, in the same shape as Antivirus.
    /// </summary>
    public class Avc3
    {
        [JsonProperty(PropertyName = "SignaturesNumber")]
        public int SignaturesNumber { get; set; }
        [JsonProperty(PropertyName = "Version")]
        public String Version { get; set; }
        [JsonProperty(PropertyName = "check")]
        public Check Check { get; set; }
        [JsonProperty(PropertyName = "update")]
        public Update Update { get; set; }
    }
}
