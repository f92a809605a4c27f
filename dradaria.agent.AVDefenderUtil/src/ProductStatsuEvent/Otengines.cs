/*
 * Newtonsoft.Json models for the otengines entry that Locations holds: a signature count and
 * version string, plus Check and Update sub-objects. Check holds an error code and two time
 * values, each read as int.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    public class Otengines
    {
        [JsonProperty("SignaturesNumber")]
        public int SignaturesNumber { get; set; }

        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonProperty("check")]
        public Check Check { get; set; }

        [JsonProperty("update")]
        public Update Update { get; set; }
    }
    public class Check
    {
        [JsonProperty("error")]
        public int Error { get; set; }

        [JsonProperty("lastSucceededTime")]
        public int LastSucceededTime { get; set; }

        [JsonProperty("time")]
        public int Time { get; set; }
    }
}
