using System;
using log4net;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    /// <summary>
    /// The parts of one engine event: {"type", "name", "subtype", "description", "data", "file",
    /// ...}. Data is the JSON text of the event's data (a string value as it is). Text that is no
    /// JSON object leaves SubType 0 and the strings empty.
    /// </summary>
    public class SimEpagEvent
    {
        private int subType;
        private string type = string.Empty;
        private string name = string.Empty;
        private string description = string.Empty;
        private string data = string.Empty;
        private string file = string.Empty;

        /// <param name="logEvent">write the parsed parts to the log at debug level</param>
        public SimEpagEvent(string eventText, ILog logger, bool logEvent)
        {
            try
            {
                JObject envelope = JObject.Parse(eventText);
                subType = envelope["subtype"] == null ? 0 : (int)envelope["subtype"];
                type = (string)envelope["type"] ?? string.Empty;
                name = (string)envelope["name"] ?? string.Empty;
                description = (string)envelope["description"] ?? string.Empty;
                file = (string)envelope["file"] ?? string.Empty;
                JToken dataToken = envelope["data"];
                if (dataToken != null && dataToken.Type != JTokenType.Null)
                {
                    data = dataToken.Type == JTokenType.String ? (string)dataToken : dataToken.ToString(Newtonsoft.Json.Formatting.None);
                }
                if (logEvent && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Engine event: type {0} name {1} subtype {2} description {3} file {4} data {5}", type, name, subType, description, file, data);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Engine event could not be read. Error: {0}", ex.Message);
                }
            }
        }

        public int SubType
        {
            get { return subType; }
        }

        public string Type
        {
            get { return type; }
        }

        public string Name
        {
            get { return name; }
        }

        public string Description
        {
            get { return description; }
        }

        public string Data
        {
            get { return data; }
        }

        public string File
        {
            get { return file; }
        }
    }
}
