/*
 * Submit splits the result's updates by SearchSource: Local ones become patch_other rows, and all
 * the others become patch_status rows tagged with the result's URL. SubmitTable flattens each row
 * list into one string and compares it with the last string the server accepted for that table in
 * this object. Equal content skips the call. The cache lives only in this instance, so a new
 * AssetDataSubmission sends both tables again. A failed submission leaves the cache untouched, so
 * the next call retries.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Sends the device's patch state to the server's patch tables: "patch_status" holds the
    /// updates the update service search found, "patch_other" the locally installed updates it
    /// does not know. A table whose rows did not change since its last accepted submission is not
    /// sent again.
    /// </summary>
    public class AssetDataSubmission
    {
        private const string StatusTable = "patch_status";
        private const string OtherTable = "patch_other";

        private readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);
        private readonly Utilities _ut = new Utilities();
        /// <summary>
        /// Maps a table name to the flattened content of its last accepted submission. It has no
        /// entry for a table until that table is first submitted successfully.
        /// </summary>
        private readonly Dictionary<string, string> _lastSubmitted = new Dictionary<string, string>();

        /// <summary>
        /// PatchOtherOnly sends only the local table, for when there is no search result to report.
        /// </summary>
        public void Submit(ref UpdateResult result, AssetSubmission submission)
        {
            var statusRows = new List<T_KeyValuePair[]>();
            var otherRows = new List<T_KeyValuePair[]>();
            // With no updates, both lists stay empty. An empty table is still sent the first time,
            // since it has no cache entry, and is then skipped while it stays empty.
            if (result.Updates != null)
            {
                foreach (UpdateInfo info in result.Updates)
                {
                    if (info.SearchSource == SearchSource.Local)
                    {
                        otherRows.Add(OtherRow(info));
                    }
                    else
                    {
                        statusRows.Add(StatusRow(info, result.Url));
                    }
                }
            }

            // With PatchOtherOnly the status rows are built but not sent, and the patch_status
            // cache entry keeps its older content.
            if (submission == AssetSubmission.All)
            {
                SubmitTable(StatusTable, statusRows);
            }
            SubmitTable(OtherTable, otherRows);
        }

        private T_KeyValuePair[] StatusRow(UpdateInfo info, string updateServer)
        {
            // A missing Date is sent as an empty statusdate, and null fields become empty strings
            // through Pair.
            return new[]
            {
                Pair("patchguid", info.UpdateId),
                Pair("status", _ut.ConvertUpdateStatusToString(info.Status)),
                Pair("isinstalled", info.IsInstalled.ToString()),
                Pair("statusdate", info.Date.HasValue ? _ut.ConvertDateTimeToString(info.Date.Value, true) : string.Empty),
                Pair("updateserver", updateServer)
            };
        }

        private T_KeyValuePair[] OtherRow(UpdateInfo info)
        {
            // Only the first KB id and the first info URL are sent, and a null or empty array
            // gives an empty string. The install date uses invariant culture as a four-digit year,
            // two-digit month and two-digit day joined by dashes.
            return new[]
            {
                Pair("kbnumber", info.KbArticleIDs != null && info.KbArticleIDs.Length > 0 ? info.KbArticleIDs[0] : string.Empty),
                Pair("title", info.Title),
                Pair("classification", info.CategoryString),
                Pair("infourl", info.MoreInfoUrLs != null && info.MoreInfoUrLs.Length > 0 ? info.MoreInfoUrLs[0] : string.Empty),
                Pair("installeddate", info.Date.HasValue ? info.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty)
            };
        }

        private void SubmitTable(string table, List<T_KeyValuePair[]> rows)
        {
            string content = Flatten(rows);
            string last;
            // Only the content accepted last time counts, so rows that change and then change back
            // are sent again.
            if (_lastSubmitted.TryGetValue(table, out last) && last == content)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("ADS::Submit => {0} unchanged. Not submitting", table);
                }
                return;
            }

            // Only a true result updates the cache. On false the error is logged, and the next
            // call with the same rows submits again.
            if (ServerProxy.Instance.SubmitPatchMetatdata(table, rows.ToArray()))
            {
                _lastSubmitted[table] = content;
                _logger.TraceFormat("ADS::Submit => Submitted {0} rows to {1}", rows.Count, table);
            }
            else if (_logger.IsErrorEnabled)
            {
                _logger.ErrorFormat("ADS::Submit => Submission of {0} failed", table);
            }
        }

        /// <summary>
        /// Each pair is written as key=value followed by U+001F, and each row ends with U+001E, so
        /// a change in row or pair order changes the string. For example, one row with pairs a=1
        /// and b=2 gives a=1, U+001F, b=2, U+001F, U+001E.
        /// </summary>
        private static string Flatten(List<T_KeyValuePair[]> rows)
        {
            var builder = new StringBuilder();
            foreach (T_KeyValuePair[] row in rows)
            {
                foreach (T_KeyValuePair pair in row)
                {
                    builder.Append(pair.Key).Append('=').Append(pair.Value).Append('\u001f');
                }
                builder.Append('\u001e');
            }
            return builder.ToString();
        }

        private static T_KeyValuePair Pair(string key, string value)
        {
            // Null values become empty strings, so the server and the unchanged check see the same
            // text for null and empty.
            return new T_KeyValuePair { Key = key, Value = value ?? string.Empty };
        }
    }
}
