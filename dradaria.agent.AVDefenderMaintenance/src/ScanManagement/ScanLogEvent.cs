/*
 * Holds one scan log record as a JSON data shape, and Newtonsoft.Json attributes map each property
 * to its JSON key so that serialization and deserialization use those keys instead of the property
 * names.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderMaintenance.ScanManagement
{
    public class ScanLogEvent
    {
        [JsonProperty("polid")]
        public string Polid { get; set; }
        [JsonProperty("taskid")]
        public string Taskid { get; set; }
        [JsonProperty("taskname")]
        public string Taskname { get; set; }
        [JsonProperty("usersid ")]
        public string Usersid { get; set; }
        [JsonProperty("logfilepath")]
        public string Logfilepath { get; set; }
        /// <summary>
        /// The last three values are plain integers, and no ranges or meanings are enforced here.
        /// </summary>
        [JsonProperty("starttime")]
        public int Starttime { get; set; }
        [JsonProperty("runstatus")]
        public int Runstatus { get; set; }
        [JsonProperty("runsummary")]
        public int Runsummary { get; set; }
    }
}
