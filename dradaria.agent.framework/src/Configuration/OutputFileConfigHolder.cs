using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// What CreateXMLConfigFile needs to write a configuration file: the items, the file name,
    /// the index of the single value item that becomes the root element and the attributes
    /// written on the root element.
    /// </summary>
    public class OutputFileConfigHolder
    {
        private readonly ConfigHolder data;
        private readonly String fileName;
        private readonly int rootIndex;
        private readonly IList<KeyValuePair<String, String>> rootInnerAttributes;

        public OutputFileConfigHolder(String fileName, ConfigHolder data, int rootIndex, IList<KeyValuePair<String, String>> rootInnerAttributes)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            this.fileName = fileName;
            this.data = data;
            this.rootIndex = rootIndex;
            this.rootInnerAttributes = rootInnerAttributes ?? new List<KeyValuePair<String, String>>();
        }

        public ConfigHolder getData()
        {
            return data;
        }

        public String getFileName()
        {
            return fileName;
        }

        public int getRootIndex()
        {
            return rootIndex;
        }

        public IList<KeyValuePair<String, String>> getRootInnerAttributes()
        {
            return rootInnerAttributes;
        }
    }
}
