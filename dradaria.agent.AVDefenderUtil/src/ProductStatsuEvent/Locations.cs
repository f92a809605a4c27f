/*
 * Collects typed component entries from one JSON object. The keys mix capitalized names such as
 * Antiphishing and Product with lowercase ones such as ascommonlibs and otengines, so the
 * JsonProperty attributes, not the C# names, set which keys are read and written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    public class Locations
    {
        [JsonProperty("Antiphishing")]
        public Antiphishing Antiphishing { get; set; }

        [JsonProperty("Antivirus")]
        public Antivirus Antivirus { get; set; }

        [JsonProperty("Product")]
        public Product Product { get; set; }

        [JsonProperty("UserControl")]
        public UserControl UserControl { get; set; }

        [JsonProperty("ascommonlibs")]
        public Ascommonlibs Ascommonlibs { get; set; }

        [JsonProperty("avc3")]
        public Avc3 Avc3 { get; set; }

        [JsonProperty("avc3ex")]
        public Avc3ex Avc3ex { get; set; }

        [JsonProperty("otengines")]
        public Otengines Otengines { get; set; }
    }
}
