/*
 * Install states of an update; ConvertUpdateStatusToString renders NotInstalled through its
 * default branch.
 */
namespace dradaria.agent.framework.WindowsUpdate
{
    public enum UpdateStatus
    {
        NotInstalled,
        Installed,
        InstalledWithErrors,
        Uninstalled,
        Aborted,
        Failed,
        InProgress,
        NeedsManualInstall
    }
}
