// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    internal class DownloadResult : IDownloadResult
    {
        public DownloadResult(OperationResultCode resultCode, int hresult)
        {
            ResultCode = resultCode;
            HResult = hresult;
        }

        public int HResult { get; private set; }

        public OperationResultCode ResultCode { get; private set; }
    }
}
