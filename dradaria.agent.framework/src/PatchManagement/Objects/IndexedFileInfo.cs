/*
 * Describes one downloadable file of a patch: its position index, download URL, file name and
 * archive path, and whether it is archived. It is serialized to XML with one child element per
 * property, and its copy constructor and ComparerByIndex are used by Metadata when it copies and
 * orders its file list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    [Serializable]
    public class IndexedFileInfo
    {
        private int _index;
        private string _downloadUrl;
        private string _archivePath;
        private string _filename;
        private bool _isArchived;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances while reading
        /// XML; here every field keeps its default (index 0, strings null, false).
        /// </summary>
        public IndexedFileInfo()
        {
        }

        public IndexedFileInfo(int index)
        {
            _index = index;
        }

        /// <summary>
        /// Copies all five fields, so changing the new instance's properties later does not affect
        /// the source; strings are immutable, so sharing them is enough.
        /// </summary>
        public IndexedFileInfo(IndexedFileInfo info)
        {
            _index = info.Index;
            _downloadUrl = info.DownloadUrl;
            _filename = info.Filename;
            _archivePath = info.ArchivePath;
            _isArchived = info.IsArchived;
        }

        /// <summary>
        /// Each XmlElement attribute sets the XML element name, so renaming a property here does
        /// not change the serialized format.
        /// </summary>
        [XmlElement("Index")]
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        [XmlElement("DownloadUrl")]
        public string DownloadUrl
        {
            get { return _downloadUrl; }
            set { _downloadUrl = value; }
        }

        [XmlElement("Filename")]
        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        [XmlElement("ArchivePath")]
        public string ArchivePath
        {
            get { return _archivePath; }
            set { _archivePath = value; }
        }

        [XmlElement("IsArchived")]
        public bool IsArchived
        {
            get { return _isArchived; }
            set { _isArchived = value; }
        }

        /// <summary>
        /// Compares two IndexedFileInfo objects based on their index property.
        /// </summary>
        public class ComparerByIndex : IComparer<IndexedFileInfo>
        {
            /// <summary>Compares two IndexedFileInfo objects based on their index property.</summary>
            public int Compare(IndexedFileInfo x, IndexedFileInfo y)
            {
                // Because indexes are never negative we are safe to do the subtraction without an overflow
                return x.Index - y.Index;
            }
        }
    }
}
