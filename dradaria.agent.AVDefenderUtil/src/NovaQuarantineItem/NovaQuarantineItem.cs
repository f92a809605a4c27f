/*
 * Typed Newtonsoft.Json model for one quarantine entry; unlike QuarantineItem, which reads the
 * JObject and also accepts a string, this needs "error" to be numeric.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace dradaria.agent.AVDefenderUtil.NovaQuarantineItem
{
    public class NovaQuarantineItem
    {
        [JsonProperty("action")]
        public int Action { get; set; }

        [JsonProperty("error")]
        public int Error { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("threat")]
        public string Threat { get; set; }
    }
}
