/*
 * Json.NET bindings for two blocking events, each a wrapper whose single property is mapped to a
 * fixed key: idsApplicationBlocked or processBlocked.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents
{
    public class IdsApplicationBlocked
    {
        /// <summary>
        /// When the key is absent, Json.NET leaves this property null.
        /// </summary>
        [JsonProperty(PropertyName = "idsApplicationBlocked")]
        public IdsApplicationBlockedValue ApplicationBlocked { get; set; }
    }
    //{"version":2,"blocked4":false,"target":{"path":"c:\\windows\\system32\\svchost.exe","sid":{"value":"S-1-5-18"}},"ids":{"dataState":1}}
    //{"version":2,"blocked4":false,"target":{"path":"c:\\windows\\system32\\svchost.exe","sid":{"value":"S-1-5-18"}},"ids":{"dataState":1}}
    
    public class FirewallProcessBlocked
    {
        [JsonProperty(PropertyName = "processBlocked")]
        public ProcessBlocked ProcessBlocked { get; set; }
    }
}
