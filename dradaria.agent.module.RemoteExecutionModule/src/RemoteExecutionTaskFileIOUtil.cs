using System;
using System.IO;
using Ionic.Zip;
using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Element names of a task output file (the TaskOutput XML of a script run or of an
    /// automation policy), and the size-limited copies and zips of output files that go into a
    /// task result.
    /// </summary>
    public class RemoteExecutionTaskFileIOUtil
    {
        public readonly string TASK_ID = "TaskID";
        public readonly string EXIT_CODE = "ExitCode";
        public readonly string START_TIME = "StartTime";
        public readonly string FINISH_TIME = "FinishTime";
        public readonly string STD_ERROR = "ErrorOutput";
        public readonly string STD_OUTPUT = "ConsoleOutput";

        private AgentLog Logger;

        public RemoteExecutionTaskFileIOUtil(AgentLog logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// The file zipped into a byte array; only its first limitSize bytes go in when limitSize
        /// is above zero and the file is larger.
        /// </summary>
        public byte[] CreateZipedOutputFileAsLimitedByteArray(string filePath, int limitSize)
        {
            FileInfo source = new FileInfo(filePath);
            FileInfo content = source;
            if (limitSize > 0 && source.Length > limitSize)
            {
                content = CreateSmallerFile(source, limitSize);
            }
            try
            {
                using (MemoryStream zipped = new MemoryStream())
                {
                    using (ZipFile zip = new ZipFile())
                    {
                        zip.AddEntry(source.Name + (source.Extension.Length == 0 ? ".txt" : string.Empty), File.ReadAllBytes(content.FullName));
                        zip.Save(zipped);
                    }
                    if (Logger != null && Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Zipped {0} into {1} bytes.", source.FullName, zipped.Length);
                    }
                    return zipped.ToArray();
                }
            }
            finally
            {
                if (content != source)
                {
                    File.Delete(content.FullName);
                }
            }
        }

        /// <summary>
        /// A copy of the file, beside it, holding at most limitSize bytes of it (all of it when
        /// limitSize is not above zero).
        /// </summary>
        public FileInfo CreateSmallerFile(FileInfo file, int limitSize)
        {
            string smallerName = file.FullName + "-Limited.txt";
            using (FileStream input = file.OpenRead())
            using (FileStream output = File.Create(smallerName))
            {
                long toCopy = limitSize > 0 ? Math.Min(limitSize, input.Length) : input.Length;
                byte[] buffer = new byte[8192];
                while (toCopy > 0)
                {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, toCopy));
                    if (read <= 0)
                    {
                        break;
                    }
                    output.Write(buffer, 0, read);
                    toCopy -= read;
                }
            }
            return new FileInfo(smallerName);
        }
    }
}
