// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    public interface ISynchronizationInfo
    {
        DateTime StartTime { get; }

        /// <summary>
        /// In UTC.
        /// </summary>
        DateTime EndTime { get; }
    }
}
