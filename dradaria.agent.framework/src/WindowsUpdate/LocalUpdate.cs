/*
 * GetInstalledUpdates first puts every KB already in the list, prefixed with "KB", into a
 * case-insensitive set. It then reads the installed hotfix records and appends one UpdateInfo for
 * each record whose Kb is not yet in the set. The set also filters duplicates, so two records with
 * the same KB add only one entry. If reading the records throws, the error is logged and the list
 * is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using dradaria.agent.framework.WindowsUpdate.LocalUpdates;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Adds the hotfixes WMI reports as installed whose KB is in none of the listed updates. They
    /// are marked SearchSource.Local and Installed.
    /// </summary>
    public class LocalUpdate : ILocalUpdate
    {
        private readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);

        public void GetInstalledUpdates(ref List<UpdateInfo> updates)
        {
            var knownKbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UpdateInfo update in updates)
            {
                if (update.KbArticleIDs == null)
                {
                    continue;
                }
                foreach (string kb in update.KbArticleIDs)
                {
                    // Listed updates hold bare numbers while records carry the prefix, so the list
                    // entry "12345" is matched against the record "KB12345".
                    knownKbs.Add("KB" + kb);
                }
            }

            List<InstalledUpdateRecord> records;
            try
            {
                records = new WmiUpdateReader().GetInstalledUpdates();
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("LU::GetInstalledUpdates => {0}", e);
                }
                return;
            }

            int added = 0;
            foreach (InstalledUpdateRecord record in records)
            {
                // Add returns false for a KB already listed or seen earlier in this loop, so it
                // skips both known updates and repeated records. Records with a null Kb are
                // skipped.
                if (record.Kb == null || !knownKbs.Add(record.Kb))
                {
                    continue;
                }

                DateTime installed;
                // The date text is parsed with invariant culture. When parsing fails, ReleaseDate
                // becomes MinValue and Date stays null, which AssetDataSubmission sends as an
                // empty installeddate.
                bool hasDate = DateTime.TryParse(record.InstalledDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out installed);
                updates.Add(new UpdateInfo
                {
                    UpdateId = record.Kb,
                    Title = record.Name,
                    Description = record.Name,
                    KbArticleIDs = new[] { record.Kb.Substring(2) },
                    MoreInfoUrLs = string.IsNullOrEmpty(record.Url) ? new string[0] : new[] { record.Url },
                    Products = new string[0],
                    CategoryString = record.ReleaseType,
                    ReleaseDate = hasDate ? installed : DateTime.MinValue,
                    Date = hasDate ? installed : (DateTime?)null,
                    IsInstalled = true,
                    Status = UpdateStatus.Installed,
                    SearchSource = SearchSource.Local
                });
                // The count only feeds the debug log line below.
                added++;
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("LU::GetInstalledUpdates => Added {0} locally installed updates", added);
            }
        }
    }
}
