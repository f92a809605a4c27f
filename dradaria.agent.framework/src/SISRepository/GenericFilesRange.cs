using System;

namespace SISRepository.Xmls
{
    /// <summary>
    /// One product line of the GenericFiles catalog: the agent versions from MinimumVersion to
    /// MaximumVersion, both inclusive, take their files from the range called Name.
    /// </summary>
    public class GenericFilesRange
    {
        public string Name;
        public Version MinimumVersion;
        public Version MaximumVersion;
    }
}
