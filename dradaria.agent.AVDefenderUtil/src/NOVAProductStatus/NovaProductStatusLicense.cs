/*
 * Json.NET binding for a license section that holds only an integer enabled value.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.NOVAProductStatus
{
    public class NovaProductStatusLicense
    {
        [JsonProperty(PropertyName = "enabled")]
        public int Enabled { get; set; }
    }
}
