using System;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// A file of a remote execution task (the "Files" list of the task parameters): its name,
    /// type, length and digest.
    /// </summary>
    public class ExeFile
    {
        public string Name;
        public string FileType;
        public long Length;
        public string Digest;
    }
}
