/*
 * Json.NET bindings for a traffic record (protocol, local port and a nested process object) and
 * for a parent process reduced to its path.
 */
using System;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents
{
    public class TrafficInfo
    {
        /// <summary>
        /// Protocol and local port are integers and stay zero when their keys are missing.
        /// </summary>
        [JsonProperty(PropertyName = "protocol")]
        public int Protocol { get; set; }
        [JsonProperty(PropertyName = "localPort")]
        public int LocalPort { get; set; }
        [JsonProperty(PropertyName = "process")]
        public Process Process { get; set; }
    }

    public class ParentProcess
    {
        [JsonProperty(PropertyName = "path")]
        public String Path { get; set; }
    }
}
