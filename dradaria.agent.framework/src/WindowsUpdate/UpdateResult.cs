using System.Xml.Serialization;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// The update server a search used and the updates it found. Both are null until a search
    /// has run.
    /// </summary>
    public class UpdateResult
    {
        public string Url;
        public UpdateInfo[] updates;

        [XmlIgnore]
        public UpdateInfo[] Updates
        {
            get { return updates; }
            set { updates = value; }
        }
    }
}
