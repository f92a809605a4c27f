/*
 * Typed model of one quarantine response object. Data is typed object, so Newtonsoft.Json keeps
 * whatever JSON appears there as a JSON token or primitive for the caller to inspect. The other
 * properties read fixed keys, and absent keys leave defaults.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil.Quarantine
{
    public class QuarantineItems
    {
        [JsonProperty("app")]
        public int App { get; set; }

        [JsonProperty("appid")]
        public int Appid { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

        [JsonProperty("issettpol")]
        public bool Issettpol { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("poltime")]
        public int Poltime { get; set; }

        [JsonProperty("response")]
        public Response Response { get; set; }

        [JsonProperty("settings")]
        public Settings Settings { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
