using System;
using System.Collections;

namespace dradaria.agent.AVDefenderUtil.ServerWorkResults
{
    /// <summary>
    /// Answer of the bridge to one request of the agent; copied by value across the remoting
    /// channel. AvDefenderEvents holds AVDefenderEvent items.
    /// </summary>
    [Serializable]
    public class ServerWorkResult
    {
        public bool ServerWorkRequestSucceeded { get; set; }

        public string WorkResultError { get; set; }

        public string WorkResultDescription { get; set; }

        public string WorkResultDataAsJSONString { get; set; }

        public ArrayList AvDefenderEvents { get; set; }
    }
}
