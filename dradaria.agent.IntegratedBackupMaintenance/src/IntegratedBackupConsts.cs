/*
 * Shared constants. EMPTY_MESSAGE is what the downloader's lookups return on no match or failure,
 * and the folder fragments use backslash separators. The remaining ints and strings are fixed
 * status codes and messages.
 */
namespace dradaria.agent.IntegratedBackupMaintenance
{
    public class IntegratedBackupConsts
    {
        public const string EMPTY_MESSAGE = "";
        public const string CACHE_FOLDER = "\\Cache";
        public const string GENERIC_FILES_FOLDER = "Temp\\GenericFiles";
        public const string DIRECTORY_SEPERATOR = "\\";
        public const int D2DPATCH_ALREADY_INSTALL = -520026876;
        public const int D2DPATCH_ACTIVE_JOB_INPROGRESS = -520026874;
        public const string D2D_SYS_REQUIREMENT_NOT_MET = "System requirements not met";
        public const string D2D_UPDATE_APPLY_SKIP_BKUP_INPROGRESS = "Backup inprogress - Update will resume later";
        public const string D2D_MSI_PROCESS_ERR_1313 = "Insufficient Privileges";
    }
}
