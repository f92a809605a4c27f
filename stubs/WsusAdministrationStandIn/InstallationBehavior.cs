// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// How installing an update behaves on the computer.
    /// </summary>
    public class InstallationBehavior
    {
        internal InstallationBehavior(bool canRequestUserInput, InstallationRebootBehavior rebootBehavior, InstallationImpact impact)
        {
            CanRequestUserInput = canRequestUserInput;
            RebootBehavior = rebootBehavior;
            Impact = impact;
        }

        public bool CanRequestUserInput { get; private set; }

        public InstallationRebootBehavior RebootBehavior { get; private set; }

        public InstallationImpact Impact { get; private set; }
    }
}
