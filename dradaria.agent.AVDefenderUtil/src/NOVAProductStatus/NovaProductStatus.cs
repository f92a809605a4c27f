/*
 * Json.NET binding for a product status object with nested aspy and modules sections, a reboot
 * value, signature age and a version string.
 */
using System;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.NOVAProductStatus
{
    public class NovaProductStatus
    {
        [JsonProperty(PropertyName = "aspy")]
        public NovaProductStatusAspy Aspy { get; set; }
        [JsonProperty(PropertyName = "modules")]
        public NovaProductStatusModules Modules { get; set; }
        /// <summary>
        /// RebootRequired is read as a number, not a bool.
        /// </summary>
        [JsonProperty(PropertyName = "rebootRequired")]
        public int RebootRequired { get; set; }
        /// <summary>
        /// SignatureAge is a double, so fractional ages are kept.
        /// </summary>
        [JsonProperty(PropertyName = "signatureAge")]
        public double SignatureAge { get; set; }
        [JsonProperty(PropertyName = "version")]
        public String Version { get; set; }
    }
}
