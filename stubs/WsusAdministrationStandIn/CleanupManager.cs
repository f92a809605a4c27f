// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Runs the parts of a cleanup the scope names, in a fixed order, and reports each part as it
    /// ends through ProgressHandler.
    /// </summary>
    internal class CleanupManager : ICleanupManager
    {
        /// <summary>
        /// A computer that has not reported for this long is obsolete.
        /// </summary>
        private static readonly TimeSpan ObsoleteComputerAge = TimeSpan.FromDays(30);

        public event CleanupProgressEventHandler ProgressHandler;

        public CleanupResults PerformCleanup(CleanupScope cleanupScope)
        {
            CleanupResults results = new CleanupResults();
            List<string> progress = new List<string>();
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                if (data.State != UpdateServerConfigurationState.Ready)
                {
                    throw new InvalidOperationException("The update server is busy; no cleanup was run.");
                }
                if (cleanupScope.CleanupObsoleteComputers)
                {
                    results.ObsoleteComputersDeleted = DeleteObsoleteComputers(data);
                    Report(data, "Obsolete computers deleted: " + results.ObsoleteComputersDeleted);
                }
                if (cleanupScope.DeclineExpiredUpdates)
                {
                    results.ExpiredUpdatesDeclined = Decline(data, data.Updates.Where(u => (bool?)u.Attribute("Expired") ?? false));
                    Report(data, "Expired updates declined: " + results.ExpiredUpdatesDeclined);
                }
                if (cleanupScope.DeclineSupersededUpdates)
                {
                    // Here every update that a not-declined update supersedes is declined, with no
                    // further test; the real update server's cleanup declines a superseded update
                    // only once it has gone unapproved for 30 days, is not reported as needed by
                    // any computer and is superseded by an approved update.
                    HashSet<Guid> superseded = new HashSet<Guid>(data.Updates.Where(u => !IsDeclined(u))
                        .SelectMany(u => u.Elements("Supersedes")).Select(s => (Guid)s.Attribute("Id")));
                    results.SupersededUpdatesDeclined = Decline(data, data.Updates.Where(u => superseded.Contains((Guid)u.Attribute("Id"))));
                    Report(data, "Superseded updates declined: " + results.SupersededUpdatesDeclined);
                }
                if (cleanupScope.CleanupObsoleteUpdates)
                {
                    results.ObsoleteUpdatesDeleted = DeleteObsoleteUpdates(data);
                    Report(data, "Obsolete updates deleted: " + results.ObsoleteUpdatesDeleted);
                }
                if (cleanupScope.CleanupUnneededContentFiles)
                {
                    results.DiskSpaceFreed = DeleteUnneededContent(data);
                    Report(data, "Disk space freed: " + results.DiskSpaceFreed + " bytes");
                }
                if (cleanupScope.CompressUpdates)
                {
                    results.UpdatesCompressed = CompressRevisions(data);
                    Report(data, "Updates compressed: " + results.UpdatesCompressed);
                }
            }
            return results;
        }

        /// <summary>
        /// Saves what the part did, then tells the listeners.
        /// </summary>
        private void Report(UpdateServerData data, string progressInfo)
        {
            data.Save();
            CleanupProgressEventHandler handler = ProgressHandler;
            if (handler != null)
            {
                handler(this, new CleanupEventArgs(progressInfo));
            }
        }

        private static bool IsDeclined(XElement update)
        {
            return (bool?)update.Attribute("Declined") ?? false;
        }

        private static int Decline(UpdateServerData data, IEnumerable<XElement> updates)
        {
            int declined = 0;
            foreach (XElement update in updates.Where(u => !IsDeclined(u)).ToList())
            {
                update.Elements("Approval").Remove();
                update.SetAttributeValue("Declined", true);
                declined++;
            }
            return declined;
        }

        private static int DeleteObsoleteComputers(UpdateServerData data)
        {
            DateTime limit = DateTime.UtcNow - ObsoleteComputerAge;
            List<XElement> obsolete = data.Computers.Where(c => c.Attribute("LastReportedStatusTime") != null
                && UpdateServerData.ParseDate(c.Attribute("LastReportedStatusTime")) < limit).ToList();
            foreach (XElement computer in obsolete)
            {
                string id = (string)computer.Attribute("Id");
                data.Groups.Elements("Member").Where(m => string.Equals((string)m.Attribute("Computer"), id, StringComparison.OrdinalIgnoreCase)).Remove();
                computer.Remove();
            }
            return obsolete.Count;
        }

        /// <summary>
        /// A declined update no computer reports a state for, and that no remaining update
        /// supersedes or is superseded by, is obsolete.
        /// </summary>
        private static int DeleteObsoleteUpdates(UpdateServerData data)
        {
            HashSet<Guid> reported = new HashSet<Guid>(data.Computers.Elements("Status").Select(s => (Guid)s.Attribute("UpdateId")));
            List<XElement> obsolete = data.Updates.Where(u => IsDeclined(u) && !reported.Contains((Guid)u.Attribute("Id"))
                && !u.Elements("Supersedes").Any(s => data.FindUpdate((Guid)s.Attribute("Id")) != null && !IsDeclined(data.FindUpdate((Guid)s.Attribute("Id"))))
                && !data.Updates.Any(o => !IsDeclined(o) && o.Elements("Supersedes").Any(s => (Guid)s.Attribute("Id") == (Guid)u.Attribute("Id")))).ToList();
            foreach (XElement update in obsolete)
            {
                update.Remove();
            }
            return obsolete.Count;
        }

        /// <summary>
        /// The stored files of an update are unneeded once no group has it approved for install.
        /// </summary>
        private static long DeleteUnneededContent(UpdateServerData data)
        {
            long freed = 0;
            foreach (XElement update in data.Updates.Where(u => ((bool?)u.Attribute("ContentStored") ?? false)
                && !u.Elements("Approval").Any(a => (string)a.Attribute("Action") == UpdateApprovalAction.Install.ToString())))
            {
                freed += (long?)update.Attribute("ContentSize") ?? 0;
                update.SetAttributeValue("ContentStored", false);
            }
            return freed;
        }

        /// <summary>
        /// Drops the older revisions the server still keeps of an update.
        /// </summary>
        private static int CompressRevisions(UpdateServerData data)
        {
            int compressed = 0;
            foreach (XElement update in data.Updates.Where(u => u.Elements("OldRevision").Any()))
            {
                update.Elements("OldRevision").Remove();
                compressed++;
            }
            return compressed;
        }
    }
}
