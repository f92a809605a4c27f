// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The state a computer reports for one update.
    /// </summary>
    public enum UpdateInstallationState
    {
        Unknown,
        NotApplicable,
        NotInstalled,
        Downloaded,
        Installed,
        Failed,
        InstalledPendingReboot
    }
}
