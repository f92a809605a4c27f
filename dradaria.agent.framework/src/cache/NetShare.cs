using System;
using System.IO;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Publishes cached files in the probe share and repository folders as hard links, so one
    /// copy on disk serves every folder.
    /// </summary>
    public class NetShare
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("libc", EntryPoint = "link", SetLastError = true)]
        private static extern int UnixLink(string oldPath, string newPath);

        /// <summary>
        /// Creates linkPath as a hard link to targetPath, creating its folder if needed. Returns
        /// false, after logging why, when the target is missing, linkPath already exists or the
        /// system refuses the link.
        /// </summary>
        public bool CreateFileLink(AgentLog logger, string linkPath, string targetPath)
        {
            if (!File.Exists(targetPath))
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("CreateFileLink: target {0} does not exist", targetPath);
                return false;
            }
            if (File.Exists(linkPath))
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("CreateFileLink: {0} already exists", linkPath);
                return false;
            }
            string folder = Path.GetDirectoryName(linkPath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            bool created;
            int error;
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                created = UnixLink(targetPath.Replace('\\', '/'), linkPath.Replace('\\', '/')) == 0;
            }
            else
            {
                created = CreateHardLink(linkPath, targetPath, IntPtr.Zero);
            }
            error = created ? 0 : Marshal.GetLastWin32Error();

            if (created)
            {
                if (logger.IsInfoEnabled) logger.InfoFormat("Linked {0} to {1}", linkPath, targetPath);
            }
            else if (logger.IsWarnEnabled)
            {
                logger.WarnFormat("CreateFileLink: linking {0} to {1} failed with error {2}", linkPath, targetPath, error);
            }
            return created;
        }
    }
}
