// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    public interface IComputerTargetGroup
    {
        string Name { get; }

        IComputerTargetGroup GetParentTargetGroup();

        ComputerTargetGroupCollection GetChildTargetGroups();

        ComputerTargetCollection GetComputerTargets();

        void AddComputerTarget(IComputerTarget computer);

        void RemoveComputerTarget(IComputerTarget computer);

        void Delete();
    }
}
