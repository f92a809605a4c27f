// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Whether installing an update restarts the computer.
    /// </summary>
    public enum InstallationRebootBehavior
    {
        NeverReboots,
        CanRequestReboot,
        AlwaysRequiresReboot
    }
}
