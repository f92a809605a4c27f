/*
 * Holds the reboot schedule settings that Newtonsoft.Json reads and writes, with each property
 * mapped to a JSON key of the same name.
 */
using Newtonsoft.Json;

namespace dradaria.agent.Reboot
{
    public class Schedule
    {
        [JsonProperty("RebootDelaySet")]
        public bool RebootDelaySet { get; set; }

        [JsonProperty("RebootDelay")]
        public int RebootDelay { get; set; }

        [JsonProperty("RebootDuration")]
        public int RebootDuration { get; set; }

        [JsonProperty("DowntimeOnReboot")]
        public bool DowntimeOnReboot { get; set; }

        [JsonProperty("ForceReboot")]
        public bool ForceReboot { get; set; }

        [JsonProperty("ForceRebootRequested")]
        public bool ForceRebootRequested { get; set; }

        /// <summary>
        /// Kept as raw text. Nothing here parses it into a date, so the format is whatever the JSON
        /// supplies.
        /// </summary>
        [JsonProperty("ForceRebootRequestedDateUTC")]
        public string ForceRebootRequestedDateUTC { get; set; }

        /// <summary>
        /// RebootWindow and RebootWindowFormatted are separate strings, and nothing in this class
        /// keeps them consistent with each other.
        /// </summary>
        [JsonProperty("RebootWindow")]
        public string RebootWindow { get; set; }

        [JsonProperty("RebootWindowFormatted")]
        public string RebootWindowFormatted { get; set; }

        [JsonProperty("ScheduleID")]
        public string ScheduleID { get; set; }
    }
}
