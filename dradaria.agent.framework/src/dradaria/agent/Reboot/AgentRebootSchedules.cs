/*
 * Holds the reboot schedules read from the JSON "Schedules" property.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace dradaria.agent.Reboot
{
    public class AgentRebootSchedules
    {
        [JsonProperty("Schedules")]
        public IList<Schedule> Schedules { get; set; }

    }
}
