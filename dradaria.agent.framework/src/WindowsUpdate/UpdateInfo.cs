using System;
using System.Xml.Serialization;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// One update as reported to the clients, from the update service search or from the local
    /// install records (SearchSource tells which).
    /// </summary>
    [Serializable]
    public class UpdateInfo
    {
        public string UpdateId;
        public string Title;
        public string Description;
        public string[] Products;
        public string ProductGuid;
        public string[] KbArticleIDs;
        public string[] MoreInfoUrLs;
        public string CategoryGuid;
        public string CategoryString;
        public DateTime ReleaseDate;
        public SearchSource SearchSource;
        public UpdateStatus Status;
        public bool IsInstalled;
        public DateTime? Date;

        [XmlIgnore]
        public string UpdateID
        {
            get { return UpdateId; }
        }

        [XmlIgnore]
        public string[] MoreInfoURLs
        {
            get { return MoreInfoUrLs; }
        }

        /// <summary>
        /// The classification named by CategoryString.
        /// </summary>
        [XmlIgnore]
        public Category Category
        {
            get { return Utilities.ConvertStringToCategory(CategoryString); }
        }
    }
}
