/*
 * Newtonsoft.Json model that maps a JSON "path" property onto Path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents

{
    public class Process
    {
        [JsonProperty("path")]
        public string Path { get; set; }
    }
}
