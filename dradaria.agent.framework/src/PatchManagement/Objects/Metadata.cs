/*
 * Holds the serializable description of one update or patch: identifiers, title, revision, type
 * flags, install state, required size and the list of files to fetch. It serializes to XML through
 * the element names on its properties, with the file list written as a wrapped array. The copy
 * constructor makes a deep copy of the file list and sorts that copy by index, so a copied
 * instance always lists its files in ascending index order, whatever the order in the source.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    [Serializable]
    public class Metadata
    {
        protected string _guid;
        protected string _thirdPartyName;
        protected string _title;
        protected string _revision;
        protected string _kbId;
        protected List<IndexedFileInfo> _indexedFileInfo;
        protected string _type;
        protected bool _isThirdParty;
        protected bool _isLanguagePack;
        protected bool _isInstalled;
        protected string _sizeNeededInBytes;

        /// <summary>
        /// Used by XmlSerializer; the file list stays null until XML or the IndexedFileInfo setter
        /// fills it.
        /// </summary>
        public Metadata()
        {
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one starts with an empty file list, so
        /// callers can Add to it straight away.
        /// </summary>
        public Metadata(string guid)
        {
            _guid = guid;
            _indexedFileInfo = new List<IndexedFileInfo>();
        }

        public Metadata(Metadata data)
        {
            _guid = data._guid;
            _thirdPartyName = data._thirdPartyName;
            _title = data._title;
            _revision = data._revision;
            _kbId = data._kbId;
            // When the source list is null or empty, the copy's list stays null, so code using a
            // copy must handle a null IndexedFileInfo.
            if (data._indexedFileInfo != null && data._indexedFileInfo.Count > 0)
            {
                _indexedFileInfo = new List<IndexedFileInfo>();
                foreach (IndexedFileInfo fileInfo in data._indexedFileInfo)
                {
                    // New instances are built instead of adding the source objects, so edits to
                    // the copy's entries do not change the source's entries.
                    IndexedFileInfo info = new IndexedFileInfo(fileInfo.Index)
                    {
                        DownloadUrl = fileInfo.DownloadUrl,
                        Filename = fileInfo.Filename,
                        ArchivePath = fileInfo.ArchivePath,
                        IsArchived = fileInfo.IsArchived
                    };
                    _indexedFileInfo.Add(info);
                }
                // Sorts only the copy: a source with indexes 3, 1, 2 yields a copy ordered 1, 2,
                // 3, while the source list keeps its order.
                _indexedFileInfo.Sort(new IndexedFileInfo.ComparerByIndex());
            }
            _type = data._type;
            _isThirdParty = data._isThirdParty;
            _isLanguagePack = data._isLanguagePack;
            _isInstalled = data._isInstalled;
            _sizeNeededInBytes = data._sizeNeededInBytes;
        }

        [XmlElement("Guid")]
        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        [XmlElement("ThirdPartyName")]
        public string ThirdPartyName
        {
            get { return _thirdPartyName; }
            set { _thirdPartyName = value; }
        }

        [XmlElement("Title")]
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        [XmlElement("Revision")]
        public string Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        /// <summary>
        /// The element is named "Kbid" with this casing, and XML element names are case-sensitive.
        /// </summary>
        [XmlElement("Kbid")]
        public string Kbid
        {
            get { return _kbId; }
            set { _kbId = value; }
        }

        /// <summary>
        /// Writes one wrapping "IndexedFileInfo" element with one child element per entry; with no
        /// element name given in XmlArrayItem, each child is named after the type.
        /// </summary>
        [XmlArray("IndexedFileInfo")]
        [XmlArrayItem(typeof(IndexedFileInfo))]
        public List<IndexedFileInfo> IndexedFileInfo
        {
            get { return _indexedFileInfo; }
            set { _indexedFileInfo = value; }
        }

        [XmlElement("Type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [XmlElement("IsThirdParty")]
        public bool IsThirdParty
        {
            get { return _isThirdParty; }
            set { _isThirdParty = value; }
        }

        [XmlElement("IsLanguagePack")]
        public bool IsLanguagePack
        {
            get { return _isLanguagePack; }
            set { _isLanguagePack = value; }
        }

        [XmlElement("IsInstalled")]
        public bool IsInstalled
        {
            get { return _isInstalled; }
            set { _isInstalled = value; }
        }

        /// <summary>
        /// The size is kept as text and is not parsed or checked here.
        /// </summary>
        [XmlElement("SizeNeededInBytes")]
        public string SizeNeededInBytes
        {
            get { return _sizeNeededInBytes; }
            set { _sizeNeededInBytes = value; }
        }
    }
}
