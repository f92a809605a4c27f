// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Whether an installed update can be removed again.
    /// </summary>
    public class UninstallationBehavior
    {
        internal UninstallationBehavior(bool isSupported)
        {
            IsSupported = isSupported;
        }

        public bool IsSupported { get; private set; }
    }
}
