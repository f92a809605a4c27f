// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    public interface ICleanupManager
    {
        event CleanupProgressEventHandler ProgressHandler;

        CleanupResults PerformCleanup(CleanupScope cleanupScope);
    }
}
