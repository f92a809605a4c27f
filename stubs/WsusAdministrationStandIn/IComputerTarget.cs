// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    public interface IComputerTarget
    {
        string Id { get; }

        string FullDomainName { get; }

        UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate();

        void Delete();
    }
}
