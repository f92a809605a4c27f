/*
 * Json.NET binding for one quarantined item: path, size, identifier, time, scan status and threat
 * name.
 */
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.Quarantine
{
    public class Item
    {
        [JsonProperty(PropertyName = "filePath")]
        public string FilePath { get; set; }
        
        /// <summary>
        /// FileSize and QuarantinedTime are 32-bit ints, so JSON values above 2147483647 cannot be
        /// converted.
        /// </summary>
        [JsonProperty(PropertyName = "fileSize")]
        public int FileSize { get; set; }

        [JsonProperty(PropertyName = "itemId")]
        public string ItemId { get; set; }
        
        [JsonProperty(PropertyName = "quarantinedTime")]
        public int QuarantinedTime { get; set; }

        [JsonProperty(PropertyName = "scanStatus")]
        public int ScanStatus { get; set; }
        
        [JsonProperty(PropertyName = "threatName")]
        public string ThreatName { get; set; }
    }
}
