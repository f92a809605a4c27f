// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.Threading;

namespace WUApiLib
{
    /// <summary>
    /// A search running on its own thread; the callback is invoked when it ends, also after an
    /// abort (the result then says orcAborted).
    /// </summary>
    internal class SearchJob : ISearchJob, ISearchCompletedCallbackArgs
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private volatile bool _abortRequested;

        public SearchJob(object asyncState)
        {
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }

        public bool IsCompleted
        {
            get { return _done.WaitOne(0); }
        }

        internal ISearchResult Result { get; private set; }

        internal Exception Error { get; private set; }

        public void RequestAbort()
        {
            _abortRequested = true;
        }

        internal void Run(Func<ISearchResult> search, ISearchCompletedCallback callback)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    ISearchResult result = search();
                    Result = _abortRequested ? new SearchResult(OperationResultCode.orcAborted, new UpdateCollection()) : result;
                }
                catch (Exception e)
                {
                    Error = e;
                }
                _done.Set();
                if (callback != null)
                {
                    callback.Invoke(this, this);
                }
            }) { IsBackground = true, Name = "WUA search" };
            thread.Start();
        }

        internal void Wait()
        {
            _done.WaitOne();
        }
    }
}
