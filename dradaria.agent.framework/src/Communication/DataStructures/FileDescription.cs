using System;
using System.IO;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
    /// Describes one repository resource: its path on SIS or a probe, the expected size and SHA-1
    /// checksum, and where it is kept locally. Passed by value over remoting, so the local path is
    /// worked out on whichever side reads it.
    /// </summary>
    [Serializable]
    public class FileDescription
    {
        private string resourcePath;
        private long size;
        private string checksum;
        private string version;
        private string downloadUri;
        private bool verifySizeAndChecksum = true;

        public FileDescription()
        {
        }

        public FileDescription(string resourcePath)
        {
            this.resourcePath = resourcePath;
        }

        /// <summary>
        /// Path of the resource relative to the SIS root or the probe repository, for example
        /// "GenericFiles.xml" or "GenericFiles/9.0/IBConfig.zip".
        /// </summary>
        public string ResourcePath
        {
            get { return resourcePath; }
            set { resourcePath = value; }
        }

        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// SHA-1 of the file as hex, with or without dashes.
        /// </summary>
        public string Checksum
        {
            get { return checksum; }
            set { checksum = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public string DownloadUri
        {
            get { return downloadUri; }
            set { downloadUri = value; }
        }

        /// <summary>
        /// When false, IsValid only asks that the local file exists (catalogs and branding files
        /// carry no size or checksum).
        /// </summary>
        public bool VerifySizeAndChecksum
        {
            get { return verifySizeAndChecksum; }
            set { verifySizeAndChecksum = value; }
        }

        /// <summary>
        /// The resource's place on this machine: the temp folder, where the catalog readers look.
        /// A third-party resource given as a full URL is kept under its host name and path.
        /// </summary>
        public string LocalPath
        {
            get
            {
                string folder = Utility.GetTempFolder();
                string relativePath = resourcePath;
                Uri uri;
                if (Uri.TryCreate(resourcePath, UriKind.Absolute, out uri) && !uri.IsFile)
                {
                    relativePath = uri.Host + Uri.UnescapeDataString(uri.AbsolutePath);
                }
                relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                return Path.Combine(folder, relativePath.TrimStart(Path.DirectorySeparatorChar));
            }
        }

        /// <summary>
        /// True when the local file exists and, if VerifySizeAndChecksum is set, matches Checksum
        /// and Size.
        /// </summary>
        public bool IsValid
        {
            get { return IsValidAt(LocalPath); }
        }

        /// <summary>
        /// The IsValid check applied to a copy of the resource kept at another path.
        /// </summary>
        public bool IsValidAt(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }
            if (!verifySizeAndChecksum)
            {
                return true;
            }
            return FileDownloader.CompareFile(path, checksum, size);
        }

        public override string ToString()
        {
            return string.Format("{0} (size {1}, checksum {2})", resourcePath, size, checksum);
        }
    }
}
