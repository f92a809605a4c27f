// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IUpdateSearcher
    {
        bool Online { get; set; }

        string ServiceID { get; set; }

        ServerSelection ServerSelection { get; set; }

        ISearchResult Search(string criteria);

        ISearchJob BeginSearch(string criteria, object onCompleted, object state);

        ISearchResult EndSearch(ISearchJob searchJob);

        int GetTotalHistoryCount();

        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);
    }
}
