// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// One progress report of a running cleanup: the step and what it has done.
    /// </summary>
    public class CleanupEventArgs : EventArgs
    {
        public CleanupEventArgs(string progressInfo)
        {
            ProgressInfo = progressInfo;
        }

        public string ProgressInfo { get; private set; }
    }
}
