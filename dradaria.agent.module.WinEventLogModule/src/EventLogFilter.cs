using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.WinEventLogModule
{
    /// <summary>
    /// Decides which events a scan reports and counts them against the per-scan maximum, shared by all logs of
    /// the task. Excluded event ids and sources are never reported. The include criteria that are set (event id
    /// list, source list, description expression) must all match under the AND rule, and at least one under the
    /// OR rule; with none set, every event not excluded is reported.
    /// </summary>
    public class EventLogFilter
    {
        private readonly List<NARange> m_IdIncludeList = new List<NARange>();
        private readonly List<NARange> m_IdExcludeList = new List<NARange>();
        private readonly List<string> m_SourceIncludeList = new List<string>();
        private readonly List<string> m_SourceExcludeList = new List<string>();
        private string m_strRegDes = string.Empty;
        private Regex m_RegDes;
        private int m_iCurReportNum;

        public FilterRule Rule { get; set; }

        /// <summary>Most events reported by one scan over all its logs</summary>
        public int MaxReportNum { get; set; }

        /// <summary>Events reported so far in this scan</summary>
        public int CurReportNum
        {
            get { return m_iCurReportNum; }
        }

        /// <summary>Events older than this many minutes are not read</summary>
        public int IgnoreMinute { get; set; }

        /// <summary>
        /// Regular expression the description must match (case-insensitive); empty for none.
        /// </summary>
        public string RegDes
        {
            get { return m_strRegDes; }
            set
            {
                m_strRegDes = value ?? string.Empty;
                try
                {
                    m_RegDes = m_strRegDes.Length > 0 ? new Regex(m_strRegDes, RegexOptions.IgnoreCase | RegexOptions.Singleline) : null;
                }
                catch (ArgumentException)
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_CMN_002") + ": RegDescription");
                }
            }
        }

        public void IncreaseReportCount()
        {
            m_iCurReportNum++;
        }

        /// <summary>Event ids to report, e.g. "4625,1000-1010"</summary>
        public void SetIdIncludeList(string list)
        {
            ParseIdList(list, m_IdIncludeList, "IncludeList");
        }

        /// <summary>Event ids never to report, e.g. "7036,100-199"</summary>
        public void SetIdExcludeList(string list)
        {
            ParseIdList(list, m_IdExcludeList, "ExcludeList");
        }

        /// <summary>Comma separated sources to report (case-insensitive)</summary>
        public void SetSourceIncludeFilter(string list)
        {
            ParseSourceList(list, m_SourceIncludeList);
        }

        /// <summary>Comma separated sources never to report (case-insensitive)</summary>
        public void SetSourceExcludeFilter(string list)
        {
            ParseSourceList(list, m_SourceExcludeList);
        }

        public bool IsLogEntryShouldReport(NA_EventLogEntry entry, AgentLog logger)
        {
            if (InRanges(m_IdExcludeList, entry.EventID) || m_SourceExcludeList.Contains(entry.Source.ToLowerInvariant()))
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("IsLogEntryShouldReport: event {0} of {1} is excluded", entry.EventID, entry.Source);
                }
                return false;
            }

            int criteria = 0;
            int matched = 0;
            if (m_IdIncludeList.Count > 0)
            {
                criteria++;
                matched += InRanges(m_IdIncludeList, entry.EventID) ? 1 : 0;
            }
            if (m_SourceIncludeList.Count > 0)
            {
                criteria++;
                matched += m_SourceIncludeList.Contains(entry.Source.ToLowerInvariant()) ? 1 : 0;
            }
            if (m_RegDes != null)
            {
                criteria++;
                matched += m_RegDes.IsMatch(entry.Description ?? string.Empty) ? 1 : 0;
            }

            bool report = criteria == 0 || (Rule == FilterRule.AND ? matched == criteria : matched > 0);
            if (!report && logger.IsDebugEnabled)
            {
                logger.DebugFormat("IsLogEntryShouldReport: event {0} of {1} matches {2} of {3} criteria under rule {4}", entry.EventID, entry.Source, matched, criteria, Rule);
            }
            return report;
        }

        private static bool InRanges(List<NARange> ranges, uint id)
        {
            foreach (NARange range in ranges)
            {
                if (id >= range.m_uiMin && id <= range.m_uiMax)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ids and ranges "a-b" separated by commas; anything else is an invalid parameter.
        /// </summary>
        private static void ParseIdList(string list, List<NARange> ranges, string parameterName)
        {
            ranges.Clear();
            foreach (string item in list.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] bounds = item.Split('-');
                NARange range;
                if (bounds.Length > 2 || !uint.TryParse(bounds[0].Trim(), out range.m_uiMin))
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_CMN_002") + ": " + parameterName);
                }
                range.m_uiMax = range.m_uiMin;
                if (bounds.Length == 2 && (!uint.TryParse(bounds[1].Trim(), out range.m_uiMax) || range.m_uiMax < range.m_uiMin))
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_CMN_002") + ": " + parameterName);
                }
                ranges.Add(range);
            }
        }

        private static void ParseSourceList(string list, List<string> sources)
        {
            sources.Clear();
            foreach (string item in list.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (item.Trim().Length > 0)
                {
                    sources.Add(item.Trim().ToLowerInvariant());
                }
            }
        }
    }
}
