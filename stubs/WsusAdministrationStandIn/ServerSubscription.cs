// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// What the server synchronizes and when, as read when it was fetched; changes reach the
    /// server on Save. The time of day is in UTC.
    /// </summary>
    internal class ServerSubscription : ISubscription
    {
        private List<Guid> _categories;
        private List<Guid> _classifications;

        /// <summary>
        /// This stub only holds and saves the schedule and the chosen products and classifications;
        /// the real subscription also starts and tracks synchronizations through members such as
        /// StartSynchronization and GetSynchronizationStatus.
        /// </summary>
        public ServerSubscription()
        {
            lock (UpdateServerData.Sync)
            {
                XElement subscription = UpdateServerData.Current.Subscription;
                SynchronizeAutomatically = (bool?)subscription.Attribute("SynchronizeAutomatically") ?? false;
                string timeOfDay = (string)subscription.Attribute("TimeOfDay");
                SynchronizeAutomaticallyTimeOfDay = string.IsNullOrEmpty(timeOfDay) ? TimeSpan.Zero : TimeSpan.Parse(timeOfDay, CultureInfo.InvariantCulture);
                NumberOfSynchronizationsPerDay = (int?)subscription.Attribute("SynchronizationsPerDay") ?? 1;
                _categories = subscription.Elements("Category").Select(c => (Guid)c.Attribute("Id")).ToList();
                _classifications = subscription.Elements("Classification").Select(c => (Guid)c.Attribute("Id")).ToList();
            }
        }

        public bool SynchronizeAutomatically { get; set; }

        public TimeSpan SynchronizeAutomaticallyTimeOfDay { get; set; }

        public int NumberOfSynchronizationsPerDay { get; set; }

        public UpdateCategoryCollection GetUpdateCategories()
        {
            UpdateCategoryCollection categories = new UpdateCategoryCollection();
            foreach (IUpdateCategory category in new LocalUpdateServer().GetUpdateCategories())
            {
                if (_categories.Contains(category.Id))
                {
                    categories.Add(category);
                }
            }
            return categories;
        }

        public void SetUpdateCategories(UpdateCategoryCollection categories)
        {
            _categories = categories.Select(c => c.Id).Distinct().ToList();
        }

        public UpdateClassificationCollection GetUpdateClassifications()
        {
            UpdateClassificationCollection classifications = new UpdateClassificationCollection();
            foreach (IUpdateClassification classification in new LocalUpdateServer().GetUpdateClassifications())
            {
                if (_classifications.Contains(classification.Id))
                {
                    classifications.Add(classification);
                }
            }
            return classifications;
        }

        public void SetUpdateClassifications(UpdateClassificationCollection classifications)
        {
            _classifications = classifications.Select(c => c.Id).Distinct().ToList();
        }

        public ISynchronizationInfo GetLastSynchronizationInfo()
        {
            lock (UpdateServerData.Sync)
            {
                XElement root = UpdateServerData.Current.Root;
                return new SynchronizationInfo(UpdateServerData.ParseDate(root.Attribute("LastSyncStart")), UpdateServerData.ParseDate(root.Attribute("LastSyncEnd")));
            }
        }

        public void Save()
        {
            if (NumberOfSynchronizationsPerDay < 1 || NumberOfSynchronizationsPerDay > 24)
            {
                throw new ArgumentOutOfRangeException("NumberOfSynchronizationsPerDay", NumberOfSynchronizationsPerDay, "The server synchronizes 1 to 24 times a day.");
            }
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement subscription = data.Subscription;
                subscription.SetAttributeValue("SynchronizeAutomatically", SynchronizeAutomatically);
                subscription.SetAttributeValue("TimeOfDay", SynchronizeAutomaticallyTimeOfDay.ToString("c", CultureInfo.InvariantCulture));
                subscription.SetAttributeValue("SynchronizationsPerDay", NumberOfSynchronizationsPerDay);
                subscription.Elements("Category").Remove();
                subscription.Elements("Classification").Remove();
                foreach (Guid category in _categories)
                {
                    subscription.Add(new XElement("Category", new XAttribute("Id", category)));
                }
                foreach (Guid classification in _classifications)
                {
                    subscription.Add(new XElement("Classification", new XAttribute("Id", classification)));
                }
                data.Save();
            }
        }
    }
}
