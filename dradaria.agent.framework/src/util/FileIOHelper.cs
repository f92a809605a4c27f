using System.Diagnostics;
using System.IO;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static class FileIOHelper
    {
        /// <summary>
        /// Deletes the file if it exists, also when it is read-only.
        /// </summary>
        public static void Delete(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            File.Delete(path);
        }

        /// <summary>
        /// The file version (major.minor.build.revision) of a program or library; null when the
        /// file carries none.
        /// </summary>
        public static string FileVersion(string path)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (string.IsNullOrEmpty(info.FileVersion))
            {
                return null;
            }
            return string.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
