using System.Collections.Generic;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.Quarantine
{
    /// <summary>
    /// The quarantined items of a reply.
    /// </summary>
    public class Data
    {
        [JsonProperty(PropertyName = "items")]
        public IList<Item> Items { get; set; }
    }
}
