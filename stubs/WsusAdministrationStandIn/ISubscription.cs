// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    public interface ISubscription
    {
        bool SynchronizeAutomatically { get; set; }

        TimeSpan SynchronizeAutomaticallyTimeOfDay { get; set; }

        int NumberOfSynchronizationsPerDay { get; set; }

        UpdateCategoryCollection GetUpdateCategories();

        void SetUpdateCategories(UpdateCategoryCollection categories);

        UpdateClassificationCollection GetUpdateClassifications();

        void SetUpdateClassifications(UpdateClassificationCollection classifications);

        ISynchronizationInfo GetLastSynchronizationInfo();

        void Save();
    }
}
