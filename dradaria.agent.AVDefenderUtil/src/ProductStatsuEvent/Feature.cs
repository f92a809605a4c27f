using System;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    /// <summary>
    /// One product feature and whether it is switched on.
    /// </summary>
    public class Feature
    {
        [JsonProperty(PropertyName = "Name")]
        public String Name { get; set; }
        [JsonProperty(PropertyName = "Enabled")]
        public bool Enabled { get; set; }
    }
}
