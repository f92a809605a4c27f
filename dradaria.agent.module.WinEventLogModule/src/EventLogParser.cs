/*
 * Turns a task's string parameter table into event log queries and a shared filter. Parse reads
 * Log.Size, then for each log slot builds an NA_EventLogQuery with its name, the numeric event
 * types it accepts and its saved last-record position, and appends it to the caller's list.
 * Afterwards it fills the caller's EventLogFilter with ID and source lists, the And/Or rule, the
 * description pattern, the per-scan maximum and the ignore window. The four small parsers set the
 * lookup policy: the nullable ones fall back to an empty string or 0, while the strict ones throw
 * MissingParameterException or InvalidParameterException.
 */
using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.WinEventLogModule
{
    #region Parameter Parser Class
    /*
     * Parse Parameters such as Ignore Interval, Maximum Record, Match Rule
     */
    public class EventLogParser
    {

        #region parameter parsers
        /// <summary>
        /// Returns the trimmed value, or an empty string when the key is absent or maps to null, so
        /// it never returns null. The value is cast to String, so a non-string entry throws
        /// InvalidCastException.
        /// </summary>
        public String ParseNullableString(Hashtable parameters, String key)
        {
            string s = String.Empty;
            if (parameters.ContainsKey(key))
            {
                s = (String)parameters[key];
                if (s != null)
                {
                    return s.Trim();
                }
            }
            return s;
        }
        /// <summary>
        /// Uses the same lookup, but an absent, null or whitespace-only value is an error whose
        /// message ends with the key name.
        /// </summary>
        public String ParseString(Hashtable parameters, String key)
        {
            string s = this.ParseNullableString(parameters, key);
            if (string.IsNullOrEmpty(s))
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_VERIT_012") + ": " + key);
            }
            return s;
        }

        /// <summary>
        /// An absent key and a value that fails conversion both give 0, so a caller cannot tell a
        /// stored 0 from a bad value. A null value also converts to 0.
        /// </summary>
        public int ParseNullableInteger(Hashtable parameters, String key)
        {
            int i = 0;
            if (parameters.ContainsKey(key))
            {
                try
                {
                    i = Convert.ToInt32((String)parameters[key]);
                }
                catch (Exception)
                {
                    i = 0;
                }
            }
            return i;
        }

        /// <summary>
        /// A present, non-empty value must convert after trimming, or InvalidParameterException is
        /// thrown with the raw value, e.g. "abc". A key that is present but null or empty throws
        /// MissingParameterException, except IgnoreMinutesBefore (matched after trimming, in any
        /// case), which defaults to 720. An absent key always throws, IgnoreMinutesBefore included.
        /// </summary>
        public int ParseInteger(Hashtable parameters, String key)
        {
            if (parameters.ContainsKey(key))
            {
                String i = (String)parameters[key];
                if (!String.IsNullOrEmpty(i))
                {
                    try
                    {
                        return Convert.ToInt32(i.Trim());
                    }
                    catch (Exception)
                    {
                        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_032") + ": " + i);
                    }
                }

                if (key.Trim().ToLower() == "ignoreminutesbefore")
                {
                    return 720;
                }
            }
            throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_VERIT_012") + ": " + key);
        }

        #endregion

        /// <summary>
        /// Only appends to arrQueryList and sets properties on naFilter, both owned by the caller.
        /// bIsNewFormat picks which numeric list each query gets: GetNewEvents checks the new list
        /// and GetEvents the old one.
        /// </summary>
        public void Parse(DTORequest taskParameter, ArrayList arrQueryList, EventLogFilter naFilter, Boolean bIsNewFormat)
        {
            #region WEL Parameters
            //Get Parameters from task
            String[,] arrLogParam = {{"Log.0.LogName", "Log.0.TypeList", "Log.0.LastRecord", "Log.0.LastRecordSignature"},
                                        {"Log.1.LogName", "Log.1.TypeList", "Log.1.LastRecord", "Log.1.LastRecordSignature"},
                                        {"Log.2.LogName", "Log.2.TypeList", "Log.2.LastRecord", "Log.2.LastRecordSignature"},
                                        {"Log.3.LogName", "Log.3.TypeList", "Log.3.LastRecord", "Log.3.LastRecordSignature"},
                                        {"Log.4.LogName", "Log.4.TypeList", "Log.4.LastRecord", "Log.4.LastRecordSignature"},
                                        {"Log.5.LogName", "Log.5.TypeList", "Log.5.LastRecord", "Log.5.LastRecordSignature"}};

            // arrLogParam has rows for slots 0 to 5, and row i holds the LogName, TypeList,
            // LastRecord and LastRecordSignature keys for slot i.
            Hashtable paramList = taskParameter.getTaskParameter();
            // Log.Size is required. A value of 0 builds no queries, but the filter settings below
            // are still parsed and checked.
            int iQuerySize = ParseInteger(paramList, "Log.Size");
            for (int i = 0; i < iQuerySize; i++)
            {
                NA_EventLogQuery query = new NA_EventLogQuery();
                String strValue = ParseNullableString(paramList, arrLogParam[i, 0]);
                // A slot with no LogName, or later no TypeList, is skipped without error, so the
                // list can end up shorter than Log.Size. LogIndex keeps the slot number, not the
                // position in the list.
                if (!String.IsNullOrEmpty(strValue))
                {
                    query.LogName = strValue.Trim();
                    query.LogIndex = i;

                    strValue = ParseNullableString(paramList, arrLogParam[i, 1]);
                    if (!String.IsNullOrEmpty(strValue))
                    {

                        //Split the incoming event types into a string array
                        string[] arrTypes = strValue.Split(',');

                        //Iterate through the array and add types to the EventLogQuery object
                        if (bIsNewFormat)
                        {
                            // Critical and Error both add 1 and 2, so either name accepts both
                            // levels in IsTypeMatchedNew. Success and Failure add 1001 and 1002,
                            // which are only used there to test audit keyword bits on the security
                            // log. Any other name aborts the whole Parse, including an empty item
                            // left by a trailing comma.
                            for (int j = 0; j < arrTypes.Length; j++)
                            {
                                String type = arrTypes[j].Trim();

                                if ((type.Equals("critical", StringComparison.OrdinalIgnoreCase))
                                        || (type.Equals("Error", StringComparison.OrdinalIgnoreCase)))
                                {
                                    query.AddNewEventType(1);
                                    query.AddNewEventType(2);
                                }
                                else if (type.Equals("Warning", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddNewEventType(3);
                                }
                                else if (type.Equals("Information", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Information also fills the old list, so a query parsed in
                                    // the new format still holds old-format types.
                                    query.AddNewEventType(4);
                                    query.AddNewEventType(0);

                                    //fill old algorithm, for wind2000 or xp or 2003
                                    query.AddOldEventType(4);
                                    query.AddOldEventType(0);
                                }
                                else if (type.Equals("Success", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddNewEventType(1001);
                                }
                                else if (type.Equals("Failure", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddNewEventType(1002);
                                }
                                else
                                {
                                    //"Invalid Event Log Type";
                                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_005"));
                                }
                            }
                        }
                        else
                        {
                            // Old-format names map to the integer values that IsTypeMatched
                            // compares with an entry's EventLogEntryType. Critical is not accepted
                            // here and throws like any unknown name.
                            for (int j = 0; j < arrTypes.Length; j++)
                            {
                                String type = arrTypes[j].Trim();

                                if (type.Equals("Error", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddOldEventType(1);
                                }
                                else if (type.Equals("Warning", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddOldEventType(2);
                                }
                                else if (type.Equals("Information", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddOldEventType(4);
                                    query.AddOldEventType(0);
                                }
                                else if (type.Equals("Success", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddOldEventType(8);
                                }
                                else if (type.Equals("Failure", StringComparison.OrdinalIgnoreCase))
                                {
                                    query.AddOldEventType(16);
                                }
                                else
                                {
                                    //"Invalid Event Log Type";
                                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_005"));
                                }

                            }
                        }

                        // A missing or unparseable LastRecord becomes 0, which both readers treat
                        // as having no saved position. A query is added only after its whole type
                        // list has parsed.
                        query.LastRecord = (UInt32)ParseNullableInteger(paramList, arrLogParam[i, 2]);
                        query.LastRecordSign = ParseNullableString(paramList, arrLogParam[i, 3]);
                        arrQueryList.Add(query);
                    }
                }
            }
            #endregion


            // The four list and filter values are optional, and an empty one leaves the filter's
            // current setting untouched.
            String value = ParseNullableString(paramList, "IncludeList");
            if (!String.IsNullOrEmpty(value))
            {
                naFilter.SetIdIncludeList(value);
            }

            value = ParseNullableString(paramList, "ExcludeList");
            if (!String.IsNullOrEmpty(value))
            {
                naFilter.SetIdExcludeList(value);
            }

            value = ParseNullableString(paramList, "SourceIncludeFilter");
            if (!String.IsNullOrEmpty(value))
            {
                naFilter.SetSourceIncludeFilter(value);
            }

            value = ParseNullableString(paramList, "SourceExcludeFilter");
            if (!String.IsNullOrEmpty(value))
            {
                naFilter.SetSourceExcludeFilter(value);
            }

            //get rule
            value = ParseString(paramList, "Rule");
            // Rule is required and must be And or Or in any case. Anything else throws after the
            // queries have already been appended to arrQueryList.
            if (value.Equals("And", StringComparison.OrdinalIgnoreCase))
            {
                naFilter.Rule = FilterRule.AND;
            }
            else if (value.Equals("Or", StringComparison.OrdinalIgnoreCase))
            {
                naFilter.Rule = FilterRule.OR;
            }
            else
            {
                //Rule is invalid
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_CMN_002") + ": Filter Rule");
            }

            //get descriptionMatch
            naFilter.RegDes = ParseNullableString(paramList, "RegDescription");

            // Both limits must be positive. MaximumRecordPerScan has no default, while
            // IgnoreMinutesBefore falls back to 720 in ParseInteger when it is present but empty.
            naFilter.MaxReportNum = this.ParseInteger(paramList, "MaximumRecordPerScan");
            if (naFilter.MaxReportNum <= 0)
            {
                //Maximum number is 0 or negative
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_001"));
            }
            naFilter.IgnoreMinute = this.ParseInteger(paramList, "IgnoreMinutesBefore");
            if (naFilter.IgnoreMinute <= 0)
            {
                //Ignore Minutes argument is 0 or negative
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_EVLOG_002"));
            }
        }

    }
    #endregion
}
