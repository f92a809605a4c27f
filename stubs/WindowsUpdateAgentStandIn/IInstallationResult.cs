// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IInstallationResult
    {
        int HResult { get; }

        bool RebootRequired { get; }

        OperationResultCode ResultCode { get; }

        IUpdateInstallationResult GetUpdateResult(int updateIndex);
    }
}
