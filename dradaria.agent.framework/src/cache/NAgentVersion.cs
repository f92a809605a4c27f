using System;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// One agent installer version as the server or a remoting caller describes it: where to
    /// download it from, the file name, its size and checksum.
    /// </summary>
    public class NAgentVersion
    {
        public string Version { get; set; }
        public string DownloadUri { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Checksum { get; set; }

        public NAgentVersion()
        {
        }

        /// <summary>
        /// True when every field is set, the size is positive and Version is a version number.
        /// </summary>
        public bool IsValid()
        {
            System.Version parsed;
            return !string.IsNullOrEmpty(DownloadUri)
                && !string.IsNullOrEmpty(FileName)
                && !string.IsNullOrEmpty(Checksum)
                && FileSize > 0
                && System.Version.TryParse(Version, out parsed);
        }
    }
}
