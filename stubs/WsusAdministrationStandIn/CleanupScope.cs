// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The parts of a cleanup to run; all off by default.
    /// </summary>
    public class CleanupScope
    {
        public bool CleanupObsoleteComputers { get; set; }

        public bool CleanupObsoleteUpdates { get; set; }

        public bool CleanupUnneededContentFiles { get; set; }

        public bool CompressUpdates { get; set; }

        public bool DeclineExpiredUpdates { get; set; }

        public bool DeclineSupersededUpdates { get; set; }
    }
}
