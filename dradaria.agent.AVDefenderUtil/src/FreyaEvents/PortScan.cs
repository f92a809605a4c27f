/*
 * Json.NET binding for a port scan record with remote and local addresses as strings.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents
{
    public class PortScan
    {
        [JsonProperty(PropertyName = "remoteIp")]
        public string RemoteIp { get; set; }
        [JsonProperty(PropertyName = "localIp")]
        public string LocalIp { get; set; }
        /// <summary>
        /// Protocol is an int, so a non-numeric JSON value cannot be converted.
        /// </summary>
        [JsonProperty(PropertyName = "protocol")]
        public int Protocol { get; set; }
    }
}
