// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    internal class SynchronizationInfo : ISynchronizationInfo
    {
        public SynchronizationInfo(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; private set; }

        public DateTime EndTime { get; private set; }
    }
}
