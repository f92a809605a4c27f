// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    internal class UpdateInstallationResult : IUpdateInstallationResult
    {
        public UpdateInstallationResult(OperationResultCode resultCode, int hresult, bool rebootRequired)
        {
            ResultCode = resultCode;
            HResult = hresult;
            RebootRequired = rebootRequired;
        }

        public int HResult { get; private set; }

        public bool RebootRequired { get; private set; }

        public OperationResultCode ResultCode { get; private set; }
    }
}
