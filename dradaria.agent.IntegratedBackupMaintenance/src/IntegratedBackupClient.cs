namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Names of the Backup Manager product files: the FileID values of its GenericFiles catalog
    /// entries and the local name the main installer is kept under.
    /// </summary>
    public static class IntegratedBackupClient
    {
        /// <summary>
        /// The main installer in the Integrated Backup directory.
        /// </summary>
        public const string InstallerZIPFileName = "BackupManagerInstaller.zip";

        /// <summary>
        /// FileID attribute of the catalog entries: the main installer (one per architecture),
        /// the update and the licence and configuration package.
        /// </summary>
        public enum FileId
        {
            Installer,
            Update,
            Config
        }
    }
}
