using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SISRepository.Xmls
{
    /// <summary>
    /// The GenericFiles catalog (GenericFiles.xml) as published on SIS:
    /// &lt;GenericFiles TimeStamp="..."&gt; holds one &lt;Range Name="..." MinimumVersion="..."
    /// MaximumVersion="..."&gt; per product line, each listing its &lt;GenericFile .../&gt; entries.
    /// Loading throws when the file is missing or cannot be parsed.
    /// </summary>
    public class GenericFilesXml
    {
        public const string FILE_NAME = "GenericFiles.xml";

        private readonly XmlDocument document = new XmlDocument();

        /// <summary>
        /// Loads GenericFiles.xml from the given folder.
        /// </summary>
        public GenericFilesXml(string folder)
        {
            document.XmlResolver = null;
            using (XmlTextReader reader = new XmlTextReader(Path.Combine(folder, FILE_NAME)))
            {
                reader.XmlResolver = null;
                reader.DtdProcessing = DtdProcessing.Prohibit;
                document.Load(reader);
            }
            if (document.DocumentElement == null || document.DocumentElement.Name != "GenericFiles")
            {
                throw new XmlException("Not a GenericFiles catalog: " + Path.Combine(folder, FILE_NAME));
            }
        }

        /// <summary>
        /// The catalog's TimeStamp attribute, or null when it has none.
        /// </summary>
        public string TimeStamp
        {
            get
            {
                XmlAttribute attribute = document.DocumentElement.Attributes["TimeStamp"];
                return attribute == null ? null : attribute.Value;
            }
        }

        /// <summary>
        /// The ranges in catalog order. A range without bounds covers every version on that side.
        /// </summary>
        public GenericFilesRange[] RangeGet()
        {
            List<GenericFilesRange> ranges = new List<GenericFilesRange>();
            foreach (XmlNode node in document.DocumentElement.SelectNodes("Range"))
            {
                GenericFilesRange range = new GenericFilesRange();
                range.Name = GetAttribute(node, "Name");
                string minimum = GetAttribute(node, "MinimumVersion");
                string maximum = GetAttribute(node, "MaximumVersion");
                range.MinimumVersion = string.IsNullOrEmpty(minimum) ? new Version(0, 0) : new Version(minimum);
                range.MaximumVersion = string.IsNullOrEmpty(maximum) ? new Version(int.MaxValue, int.MaxValue) : new Version(maximum);
                ranges.Add(range);
            }
            return ranges.ToArray();
        }

        private static string GetAttribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value.Trim();
        }
    }
}
