// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    internal class SearchResult : ISearchResult
    {
        public SearchResult(OperationResultCode resultCode, UpdateCollection updates)
        {
            ResultCode = resultCode;
            Updates = updates;
        }

        public OperationResultCode ResultCode { get; private set; }

        public UpdateCollection Updates { get; private set; }
    }
}
