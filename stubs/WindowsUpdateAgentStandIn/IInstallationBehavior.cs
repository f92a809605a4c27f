// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IInstallationBehavior
    {
        bool CanRequestUserInput { get; }

        InstallationImpact Impact { get; }

        InstallationRebootBehavior RebootBehavior { get; }
    }
}
