// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IUpdateIdentity
    {
        string UpdateID { get; }

        int RevisionNumber { get; }
    }
}
