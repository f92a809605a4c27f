using System.IO;
using dradaria.agent.framework.util;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Outcomes and places of the Backup Manager downloads: the Integrated Backup directory under
    /// the agent's base directory keeps the installers, its OLF folder the unpacked licence files.
    /// </summary>
    public class IntegratedBackupDownloadValidator
    {
        private const string INTEGRATED_BACKUP_FOLDER = "IntegratedBackup";
        private const string OLF_FOLDER = "OLF";

        /// <summary>
        /// Backup Manager licence editions the server assigns.
        /// </summary>
        public enum LicenseType
        {
            Standard,
            Advanced,
            SBS,
            Workstation
        }

        public enum DownLoadStatus
        {
            Success,
            Failed,
            NotRequired
        }

        /// <summary>
        /// The Integrated Backup directory; created when missing.
        /// </summary>
        public static string GetIntegratedBackupDir()
        {
            string folder = Path.Combine(Utility.ApplianceBaseDirectory, INTEGRATED_BACKUP_FOLDER);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The folder of the unpacked licence files; created when missing.
        /// </summary>
        public static string GetIntegratedBackupOLFDir()
        {
            string folder = Path.Combine(GetIntegratedBackupDir(), OLF_FOLDER);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
