/*
 * Data holder pairing a directory with a file name.
 */
using System.Xml.Serialization;

namespace PolicyExecutor
{
    public class FileListInfo
    {
        public FileListInfo() { }
 		public string Directory { get; set; }
        public string Name { get; set; }
    }
}
