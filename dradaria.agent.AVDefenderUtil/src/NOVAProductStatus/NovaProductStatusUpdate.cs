/*
 * Newtonsoft.Json model for the update module's status: enabled and installed are read as
 * integers, lastupdate and updatesigam are kept as raw strings, and absent keys leave 0 or null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil.NOVAProductStatus
{
    public class NovaProductStatusUpdate
    {
        [JsonProperty("enabled")]
        public int Enabled { get; set; }

        [JsonProperty("installed")]
        public int Installed { get; set; }

        [JsonProperty("lastupdate")]
        public string Lastupdate { get; set; }

        [JsonProperty("updatesigam")]
        public string Updatesigam { get; set; }
    }
}
