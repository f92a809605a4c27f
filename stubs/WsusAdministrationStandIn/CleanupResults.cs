// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// What one cleanup did; DiskSpaceFreed is in bytes.
    /// </summary>
    public class CleanupResults
    {
        public long DiskSpaceFreed { get; internal set; }

        public int ExpiredUpdatesDeclined { get; internal set; }

        public int ObsoleteComputersDeleted { get; internal set; }

        public int ObsoleteUpdatesDeleted { get; internal set; }

        public int SupersededUpdatesDeclined { get; internal set; }

        public int UpdatesCompressed { get; internal set; }
    }
}
