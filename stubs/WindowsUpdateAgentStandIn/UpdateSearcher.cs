// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Linq;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    /// <summary>
    /// Searches the catalog's top-level updates with a criteria string, and reads its history.
    /// </summary>
    internal class UpdateSearcher : IUpdateSearcher
    {
        public bool Online { get; set; }

        public string ServiceID { get; set; }

        public ServerSelection ServerSelection { get; set; }

        public ISearchResult Search(string criteria)
        {
            var parsed = new SearchCriteria(criteria);
            var updates = new UpdateCollection();
            lock (UpdateCatalog.Sync)
            {
                foreach (CatalogUpdate update in UpdateCatalog.Current.Updates.Where(parsed.Matches))
                {
                    updates.Add(update);
                }
            }
            return new SearchResult(OperationResultCode.orcSucceeded, updates);
        }

        /// <summary>
        /// onCompleted is an ISearchCompletedCallback (or null).
        /// </summary>
        public ISearchJob BeginSearch(string criteria, object onCompleted, object state)
        {
            // A bad criteria string fails here, before the search starts.
            new SearchCriteria(criteria);
            var job = new SearchJob(state);
            job.Run(() => Search(criteria), onCompleted as ISearchCompletedCallback);
            return job;
        }

        public ISearchResult EndSearch(ISearchJob searchJob)
        {
            var job = (SearchJob)searchJob;
            job.Wait();
            if (job.Error != null)
            {
                // The COM API reports every failure as a COMException.
                throw job.Error as COMException ?? new COMException(job.Error.Message, job.Error);
            }
            return job.Result;
        }

        public int GetTotalHistoryCount()
        {
            lock (UpdateCatalog.Sync)
            {
                return UpdateCatalog.Current.History.Count;
            }
        }

        public IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count)
        {
            lock (UpdateCatalog.Sync)
            {
                return new UpdateHistoryEntryList(UpdateCatalog.Current.History.Skip(startIndex).Take(count));
            }
        }
    }
}
