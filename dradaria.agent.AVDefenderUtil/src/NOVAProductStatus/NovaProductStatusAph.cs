/*
 * Binds the aph status object to three integers; Newtonsoft.Json leaves any member missing from
 * the JSON at 0.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.NOVAProductStatus
{
    //"aph":{"enabled":1,"id":311,"installed":1}
    public class NovaProductStatusAph
    {
        [JsonProperty("enabled")]
        public int Enabled { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("installed")]
        public int Installed { get; set; }
    }
}
