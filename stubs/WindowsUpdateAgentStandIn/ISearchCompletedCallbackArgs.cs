// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    /// <summary>
    /// Passed to ISearchCompletedCallback.Invoke; it carries nothing, as in the real API.
    /// </summary>
    public interface ISearchCompletedCallbackArgs
    {
    }
}
