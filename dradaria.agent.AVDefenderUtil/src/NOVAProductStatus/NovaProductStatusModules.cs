/*
 * Groups per-module status objects that Newtonsoft.Json fills from the lowercase keys aph, av, fw,
 * license, uc and update. A key absent from the JSON leaves its property null, so readers must
 * check each module before use.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil.NOVAProductStatus
{
    public class NovaProductStatusModules
    {
        [JsonProperty("aph")]
        public NovaProductStatusAph Aph { get; set; }

        [JsonProperty("av")]
        public NovaProductStatusAv Av { get; set; }

        [JsonProperty("fw")]
        public NovaProductStatusFw Fw { get; set; }

        [JsonProperty("license")]
        public NovaProductStatusLicense License { get; set; }

        [JsonProperty("uc")]
        public NovaProductStatusUc Uc { get; set; }

        [JsonProperty("update")]
        public NovaProductStatusUpdate Update { get; set; }
    }
}
