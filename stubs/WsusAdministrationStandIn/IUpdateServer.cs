// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// This stub declares only part of the real IUpdateServer, which also has members such as Name,
    /// PortNumber and GetComputerTargetGroup(Guid).
    /// </summary>
    public interface IUpdateServer
    {
        IUpdateServerConfiguration GetConfiguration();

        ISubscription GetSubscription();

        ICleanupManager GetCleanupManager();

        UpdateCollection GetUpdates();

        UpdateCollection GetUpdates(UpdateScope searchScope);

        IUpdate GetUpdate(UpdateRevisionId id);

        ComputerTargetGroupCollection GetComputerTargetGroups();

        IComputerTargetGroup CreateComputerTargetGroup(string name, IComputerTargetGroup parentGroup);

        IComputerTarget GetComputerTarget(string id);

        ComputerTargetCollection GetComputerTargets();

        IComputerTarget RegisterComputer(string fullDomainName);

        UpdateCategoryCollection GetUpdateCategories();

        IUpdateCategory GetUpdateCategory(Guid id);

        UpdateClassificationCollection GetUpdateClassifications();

        IUpdateClassification GetUpdateClassification(Guid id);
    }
}
