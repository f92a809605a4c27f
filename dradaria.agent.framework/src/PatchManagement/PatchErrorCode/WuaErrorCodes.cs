/*
 * Maps update-service result codes to a symbolic name and a description. The table is built per
 * instance and keyed by the unsigned form of each code. TranslateError reinterprets the signed
 * HRESULT it receives and, when the code is not listed, falls back to the hex code and a generic
 * text, so both outputs are always filled. ErrorHandler holds one instance and combines the two
 * outputs with the code.
 */
using System.Collections.Generic;

namespace PatchErrorCode
{
    /// <summary>
    /// Text for the result codes the Windows Update Agent reports for an install.
    /// </summary>
    public class WuaErrorCodes
    {
        /// <summary>
        /// Keys are uint because codes such as 0x80070005 exceed int.MaxValue and cannot be written
        /// as int literals without a cast. Each value pairs the symbolic name with its description.
        /// </summary>
        private readonly Dictionary<uint, KeyValuePair<string, string>> _codes = new Dictionary<uint, KeyValuePair<string, string>>
        {
            { 0x80070002, Entry("ERROR_FILE_NOT_FOUND", "The system cannot find the file specified.") },
            { 0x80070005, Entry("E_ACCESSDENIED", "Access is denied.") },
            { 0x8007000E, Entry("E_OUTOFMEMORY", "Out of memory.") },
            { 0x80070643, Entry("ERROR_INSTALL_FAILURE", "Fatal error during installation.") },
            { 0x80070BC9, Entry("ERROR_FAIL_REBOOT_REQUIRED", "The requested operation failed. A system reboot is required to roll back changes made.") },
            { 0x80240001, Entry("WU_E_NO_SERVICE", "Windows Update Agent was unable to provide the service.") },
            { 0x80240016, Entry("WU_E_INSTALL_NOT_ALLOWED", "Operation tried to install while another installation was in progress or the system was pending a mandatory restart.") },
            { 0x80240017, Entry("WU_E_NOT_APPLICABLE", "Operation was not performed because there are no applicable updates.") },
            { 0x80240020, Entry("WU_E_NO_INTERACTIVE_USER", "Operation did not complete because there is no logged-on interactive user.") },
            { 0x80240022, Entry("WU_E_ALL_UPDATES_FAILED", "Operation failed for all the updates.") },
            { 0x80240024, Entry("WU_E_NO_UPDATE", "There are no updates.") },
            { 0x8024002E, Entry("WU_E_WU_DISABLED", "Access to an unmanaged server is not allowed.") },
            { 0x80240032, Entry("WU_E_INVALID_CRITERIA", "The search criteria string was invalid.") },
            { 0x8024402C, Entry("WU_E_PT_WINHTTP_NAME_NOT_RESOLVED", "The proxy server or target server name cannot be resolved.") },
            { 0x80244019, Entry("WU_E_PT_HTTP_STATUS_NOT_FOUND", "The server does not have the requested resource.") },
            { 0x80246007, Entry("WU_E_DM_NOTDOWNLOADED", "The update has not been downloaded.") },
            { 0x80246008, Entry("WU_E_DM_FAILTOCONNECTTOBITS", "There was a problem connecting to the transfer service.") },
            { 0x80242014, Entry("WU_E_UH_POSTREBOOTSTILLPENDING", "The post-reboot operation for the update is still in progress.") },
            { 0x8024200B, Entry("WU_E_UH_INSTALLERFAILURE", "The update handler failed to install the update.") },
            { 0x80242016, Entry("WU_E_UH_POSTREBOOTUNEXPECTEDSTATE", "The state of the update after its post-reboot operation has completed is unexpected.") },
        };

        /// <summary>
        /// message is the symbolic name (or the code in hex when unknown), detail its description.
        /// </summary>
        public void TranslateError(int hresult, out string message, out string detail)
        {
            KeyValuePair<string, string> entry;
            // unchecked reinterprets the bits instead of throwing on a negative value: the HRESULT
            // -2147024891 becomes 0x80070005 and finds E_ACCESSDENIED.
            if (_codes.TryGetValue(unchecked((uint)hresult), out entry))
            {
                message = entry.Key;
                detail = entry.Value;
                return;
            }
            // An unknown code is shown as eight hex digits of the signed value's bits, the same
            // digits a listed key would have, so the text still identifies the code.
            message = "0x" + hresult.ToString("X8");
            detail = "Unknown Windows Update error.";
        }

        private static KeyValuePair<string, string> Entry(string name, string description)
        {
            return new KeyValuePair<string, string>(name, description);
        }
    }
}
