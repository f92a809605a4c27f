/*
 * Json.NET binding for a user control event, plus a one-field binding that carries the image path
 * of a blocked application.
 */
using System;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.FreyaEvents
{
    public class UserControlEvent
    {
        /// <summary>
        /// Every string property starts as "-", so a key absent from the JSON leaves that
        /// placeholder instead of null. An explicit JSON null still replaces it through the setter,
        /// because Json.NET includes null values by default.
        /// </summary>
        private String _path = "-";
        private String _userName = "-";
        private String _userSid = "-";
        /// <summary>
        /// Type has no placeholder and stays 0 when the key is absent.
        /// </summary>
        private int _type;
        private String _content = "-";
        private String _url = "-";

        [JsonProperty(PropertyName = "path")]
        public String Path
        {
            get { return _path; }
            set { _path = value; }
        }
        [JsonProperty(PropertyName = "user_name")]
        public String UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        [JsonProperty(PropertyName = "user_sid")]
        public String UserSid
        {
            get { return _userSid; }
            set { _userSid = value; }
        }
        [JsonProperty(PropertyName = "type")]
        public int Type
        {
            get { return _type; }
            set { _type = value; }
        }
        /// <summary>
        /// Categories has no default, so it is null unless the JSON supplies an array.
        /// </summary>
        [JsonProperty(PropertyName = "categories")]
        public int[] Categories { get; set; }
        [JsonProperty(PropertyName = "content")]
        public String Content
        {
            get { return _content; }
            set { _content = value; }
        }
        [JsonProperty(PropertyName = "url")]
        public String Url
        {
            get { return _url; }
            set { _url = value; }
        }
    }

    /// <summary>
    /// Only imagePath is mapped; Json.NET ignores any other keys in the object by default.
    /// </summary>
    public class MidasApplicationBlockedValue
    {
        [JsonProperty(PropertyName = "imagePath")]
        public string ImagePath { get; set; }
    }
}
