using System;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Holds the name, size, checksum and download URL of each .NET 4 installer as parallel arrays;
    /// index 0, 1 and 2 of every array describe the same package.
    /// </summary>
    internal class Net4MetaData
    {
        /// <summary>
        /// Only read and written through DravovikUri; nothing else in this class combines it with a
        /// name or URL.
        /// </summary>
        private string DotNetPath = "/download/dotNetFx40/";

        // Local installer filenames (also used as keys for getting the correct url)
        private string[] names = new string[] { "dotNetFx40_Full_x86.exe", "dotNetFx40_Full_x86_x64.exe", "dotNetFx40_Full_x86_x64_SC.exe" };

        // Installer checksums
        private string[] checksums = new string[] { string.Empty, string.Empty, string.Empty };

        // Installer sizes
        private long[] sizes = new[] { 37050288L, 50449456L, 50452584L };

        // Distributing Installation
        // http://msdn.microsoft.com/en-us/library/cc656912.aspx

        // Locations of the .Net 4 installer files
        private string[] urls =
            new[] {
                    "http://download.microsoft.com/download/5/6/4/5641DA81-E6FA-4550-9F80-A1D862D9CFAA/dotNetFx40_Full_x86.exe",
                    "http://download.microsoft.com/download/9/5/A/95A9616B-7A37-4AF6-BC36-D6EA96C8DAAE/dotNetFx40_Full_x86_x64.exe",
                    "http://download.microsoft.com/download/3/6/1/361DAE4E-E5B9-4824-B47F-6421A6C59227/dotNetFx40_Full_x86_x64_SC.exe"
                  };

        /// <summary>
        /// Returns the live array, so writes through it change the URLs the instance hands out.
        /// </summary>
        public string[] GetURLs()
        {
            return urls;
        }

        /// <summary>
        /// Returns the live array, so renaming an entry also changes which names GetURL, GetSize
        /// and IsDotNet4Installer match.
        /// </summary>
        public string[] GetNames()
        {
            return names;
        }

        /// <summary>
        /// Any name that matches neither of the first two entries, including an unknown one, gets
        /// the third URL. A null name throws.
        /// </summary>
        public string GetURL(string name)
        {
            if (name.Equals(names[0]))
                return urls[0];
            else if (name.Equals(names[1]))
                return urls[1];
            else
                return urls[2];
        }

        /// <summary>
        /// Falls back to the third size for any unmatched name, the same way GetURL does, so an
        /// unknown file is checked against 50452584 bytes.
        /// </summary>
        public long GetSize(string name)
        {
            if (name.Equals(names[0]))
                return sizes[0];
            else if (name.Equals(names[1]))
                return sizes[1];
            else
                return sizes[2];
        }

        /// <summary>
        /// .Net 4.0 File Name
        /// </summary>
        public string Net4x86Filename
        {
            get { return names[0]; }
            // Renaming changes the key GetURL and GetSize match against, so a later lookup by the
            // old name falls through to index 2.
            set { names[0] = value; }
        }

        /// <summary>
        /// .Net 4.0 File Name
        /// </summary>
        public string Net4x64FileName
        {
            get { return names[1]; }
            set { names[1] = value; }
        }

        /// <summary>
        /// .Net 4.0 SC File Name
        /// </summary>
        public string Net4x64SCFilename
        {
            get { return names[2]; }
            set { names[2] = value; }
        }

        /// <summary>
        /// .Net 4.0 Checksum
        /// </summary>
        public string Net4x86Checksum
        {
            get { return checksums[0]; }
            set { checksums[0] = value; }
        }

        /// <summary>
        /// .Net 4.0 Checksum
        /// </summary>
        public string Net4x64Checksum
        {
            get { return checksums[1]; }
            set { checksums[1] = value; }
        }

        /// <summary>
        /// .Net 4.0 SC Checksum
        /// </summary>
        public string Net4x64SCChecksum
        {
            get { return checksums[2]; }
            set { checksums[2] = value; }
        }

        /// <summary>
        /// .Net 4.0 File Size
        /// </summary>
        public long Net4x86Size
        {
            get { return sizes[0]; }
            set { sizes[0] = value; }
        }

        /// <summary>
        /// .Net 4.0 File Size
        /// </summary>
        public long Net4x64Size
        {
            get { return sizes[1]; }
            set { sizes[1] = value; }
        }

        /// <summary>
        /// .Net 4.0 SC File Size
        /// </summary>
        public long Net4x86_SCSize
        {
            get { return sizes[2]; }
            // This writes index 2, the SC package, even though the name says x86.
            set { sizes[2] = value; }
        }

        /// <summary>
        /// .Net 4.0 URL Paths
        /// </summary>
        public string DEFAULT_NET4_X86_URI
        {
            get { return urls[0]; }
            set { urls[0] = value; }
        }

        /// <summary>
        /// .Net 4.0 URL Paths
        /// </summary>
        public string DEFAULT_Net4_X64_URI
        {
            get { return urls[1]; }
            set { urls[1] = value; }
        }

        /// <summary>
        /// .Net 4.0 URL Paths
        /// </summary>
        public string DEFAULT_NET4_X86_SC_URI
        {
            get { return urls[2]; }
            set { urls[2] = value; }
        }

        /// <summary>
        /// Hostname for .Net 4.0 files (dir path)
        /// </summary>
        public string DravovikUri
        {
            get { return DotNetPath; }
            // A null value is ignored, so the previous path stays in place.
            set
            {
                if (value != null)
                    DotNetPath = value;
            }
        }

        /// <summary>
        /// Matches by suffix, so a full path or a URL ending in an installer name counts. The
        /// comparison is culture-sensitive and case-sensitive, and a null argument throws.
        /// </summary>
        public bool IsDotNet4Installer(string s)
        {
            foreach (string name in this.names)
            {
                if (s.EndsWith(name))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
