// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WUApiLib
{
    /// <summary>
    /// A search criteria string: conditions Name=Value or Name!=Value (values quoted or not)
    /// joined by "and", and groups of those joined by "or", e.g.
    /// "IsInstalled=0 or IsInstalled=1" or "UpdateID='...' and RevisionNumber=2".
    /// </summary>
    internal class SearchCriteria
    {
        internal const int InvalidCriteria = unchecked((int)0x80240032);

        private static readonly Regex Condition = new Regex(@"^\s*\(?\s*(\w+)\s*(!=|=)\s*'?([^']*?)'?\s*\)?\s*$");
        private readonly List<List<Tuple<string, bool, string>>> _groups = new List<List<Tuple<string, bool, string>>>();

        public SearchCriteria(string criteria)
        {
            if (string.IsNullOrEmpty(criteria))
            {
                throw new COMException("Empty search criteria", InvalidCriteria);
            }
            foreach (string group in Regex.Split(criteria, @"\s+or\s+", RegexOptions.IgnoreCase))
            {
                var conditions = new List<Tuple<string, bool, string>>();
                foreach (string condition in Regex.Split(group, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match match = Condition.Match(condition);
                    if (!match.Success)
                    {
                        throw new COMException("Invalid search criteria: " + criteria, InvalidCriteria);
                    }
                    conditions.Add(Tuple.Create(match.Groups[1].Value, match.Groups[2].Value == "=", match.Groups[3].Value));
                }
                _groups.Add(conditions);
            }
        }

        public bool Matches(CatalogUpdate update)
        {
            foreach (List<Tuple<string, bool, string>> group in _groups)
            {
                bool all = true;
                foreach (Tuple<string, bool, string> condition in group)
                {
                    bool equal = string.Equals(update.CriteriaValue(condition.Item1), condition.Item3, StringComparison.OrdinalIgnoreCase);
                    if (equal != condition.Item2)
                    {
                        all = false;
                        break;
                    }
                }
                if (all)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
