/*
 * Json.NET binding for antivirus status: signature count, version, and nested check and update
 * sections.
 */
using System;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    public class Antivirus
    {
        [JsonProperty(PropertyName = "SignaturesNumber")]
        public int SignaturesNumber { get; set; }
        [JsonProperty(PropertyName = "Version")]
        public String Version { get; set; }
        /// <summary>
        /// Check and Update stay null when their keys are missing from the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "check")]
        public Check Check { get; set; }
        [JsonProperty(PropertyName = "update")]
        public Update Update { get; set; }
    }
}
