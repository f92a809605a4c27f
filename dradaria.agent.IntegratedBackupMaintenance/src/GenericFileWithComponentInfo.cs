/*
 * Holds one file entry of a catalog range and turns its name, checksum, size and version into a
 * FileDescription when asked. A parser fills it property by property. SetFileDescription reads
 * FileName, Checksum, Size and GenericFileVersion at the moment it runs, so it must come after
 * those are set. Values assigned to these properties later are not carried into the
 * FileDescription it has already built.
 */
using System;
using dradaria.agent.framework.Communication.DataStructures;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Data container for genericFiles.xml.
    /// Additional attribute ComponentVersion.
    /// </summary>
    internal class GenericFileWithComponentInfo
    {
        private Version componentVersion;
        public Version ComponentVersion
        {
            get { return componentVersion; }
            set { componentVersion = value; }
        }

        private string genericFileType;
        public string GenericFileType
        {
            get { return genericFileType; }
            set { genericFileType = value; }
        }

        /// <summary>
        /// Free text taken from the catalog's Architecture attribute; GetD2DFD compares it to the
        /// requested architecture ignoring case.
        /// </summary>
        private string architecture; //64/32

        public string Architecture
        {
            get { return architecture; }
            set { architecture = value; }
        }

        /// <summary>
        /// Null until SetFileDescription runs; GetD2DFD hands this object back to its callers.
        /// </summary>
        private FileDescription fileInfo;
        public FileDescription FileInfo
        {
            get { return fileInfo; }
            set { fileInfo = value; }
        }
        private string fileType;
        public string FileType
        {
            get { return fileType; }
            set { fileType = value; }
        }
        private string fileID;
        public string FileID
        {
            get { return fileID; }
            set { fileID = value; }
        }
        private string genericFileVersion;
        public string GenericFileVersion
        {
            get { return genericFileVersion; }
            set { genericFileVersion = value; }
        }
        private string resourcePath;
        public string ResourcePath
        {
            get { return resourcePath; }
            set { resourcePath = value; }
        }
        private string checksum;
        public string Checksum
        {
            get { return checksum; }
            set { checksum = value; }
        }
        /// <summary>
        /// Parsed as a 64-bit integer from the catalog's Size attribute; it stays 0 when the
        /// attribute is absent.
        /// </summary>
        private long size;
        public long Size
        {
            get { return size; }
            set { size = value; }
        }
        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// The flag is copied into the new FileDescription, so the caller decides whether the
        /// download is checked against Size and Checksum; PopulateRangeInfo passes true.
        /// </summary>
        public void SetFileDescription(bool VerifySizeAndChecksum)
        {
            FileDescription fdLinux = new FileDescription(FileName) { Checksum = Checksum, Size = Size, Version = GenericFileVersion,VerifySizeAndChecksum = VerifySizeAndChecksum };
            FileInfo = fdLinux;
        }

    }
}
