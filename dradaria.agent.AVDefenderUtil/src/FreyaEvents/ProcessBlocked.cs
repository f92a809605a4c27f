/*
 * Newtonsoft.Json models: ProcessBlocked reads a "path" string, and MidasExploitBlocked reads an
 * "exploitInfo" object into ExploitInfo.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents
{
    public class ProcessBlocked
    {
        [JsonProperty("path")]
        public string Path { get; set; }
    }

    public class MidasExploitBlocked
    {
        [JsonProperty("exploitInfo")]
        public ExploitInfo ExploitInfo { get; set; }
    }
}
