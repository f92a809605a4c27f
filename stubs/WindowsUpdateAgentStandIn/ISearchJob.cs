// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface ISearchJob
    {
        object AsyncState { get; }

        bool IsCompleted { get; }

        void RequestAbort();
    }
}
