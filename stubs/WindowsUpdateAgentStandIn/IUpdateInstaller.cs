// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IUpdateInstaller
    {
        bool AllowSourcePrompts { get; set; }

        bool IsBusy { get; }

        bool RebootRequiredBeforeInstallation { get; }

        UpdateCollection Updates { get; set; }

        IInstallationResult Install();
    }
}
