// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// How an install affects the other installs of the same run.
    /// </summary>
    public enum InstallationImpact
    {
        Normal,
        RequiresExclusiveHandling
    }
}
