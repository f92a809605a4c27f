/*
 * Maps one JSON event value, like the sample above the class, onto a version number, a blocked
 * flag and the target process through Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents
{
    //{"version":2,"blocked4":false,"target":{"path":"c:\\windows\\system32\\svchost.exe",...}}
    public class IdsApplicationBlockedValue
    {
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        [JsonProperty(PropertyName = "blocked4")]
        public bool Blocked4 { get; set; }

        [JsonProperty(PropertyName = "target")]
        public ParentProcess Target { get; set; }
    }
}
