/*
 * Reads one Windows event log for a scan, keeps the records that pass the type check and the
 * shared EventLogFilter, and turns them into outgoing T_Data rows. EventLogParser builds and fills
 * each query, and then either GetNewEvents (EventLogReader, newest first) or GetEvents (the
 * EventLog.Entries collection) is called. Each read clears m_Table, collects distinct entries
 * keyed by signature along with their duplicate counts, and updates m_iLastRecord and
 * m_strLastRecordSignature. ReportData has to come after a read: it emits one row per collected
 * entry plus a final row carrying the saved position. The filter's report count is shared by every
 * query that uses the same filter, so earlier logs use up the per-scan maximum.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Security;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.module.WinEventLogModule
{
    #region Event Log Query Class
    /*
     * This class supports EventLogReader for vista/2008/win7 and EventLog for win2000/xp/2003 
     * It takes an EventLogFilter object as parameter and returns the set of records filtered. 
     */

    public class NA_EventLogQuery
    {
        private string m_strLogName = String.Empty;
        private string m_strWQL = String.Empty;

        /// <summary>
        /// Holds the values IsTypeMatched compares for GetEvents. EventLogParser fills it through
        /// AddOldEventType, and it may hold duplicates.
        /// </summary>
        public ArrayList m_arrOldEventType;

        /// <summary>
        /// Holds the levels IsTypeMatchedNew compares for GetNewEvents, plus 1001 and 1002, which
        /// turn on the audit keyword checks.
        /// </summary>
        public ArrayList m_arrNewEventType;

        /// <summary>
        /// Holds the number of the newest record handled by the last read, with 0 meaning none is
        /// known. Each read uses it as its stopping point and then rewrites it, and ReportData
        /// sends it in the final row.
        /// </summary>
        private uint m_iLastRecord;

        /// <summary>
        /// Holds the signature paired with the saved position. ReportData sends it, and GetEvents
        /// compares it when the scan stops.
        /// </summary>
        private string m_strLastRecordSignature;

        public string LogName
        {
            get { return m_strLogName; }
            set { m_strLogName = value; }
        }

        public uint LastRecord
        {
            get { return m_iLastRecord; }
            set { m_iLastRecord = value; }
        }

        public string LastRecordSign
        {
            get { return m_strLastRecordSignature; }
            set { m_strLastRecordSignature = value; }
        }

        /// <summary>
        /// Keyed by NA_EventLogEntry.Signature, each value is the first entry seen with that
        /// signature and carries its duplicate count. It is cleared at the start of each read and
        /// enumerated by ReportData.
        /// </summary>
        private Hashtable m_Table;       //Report each event only once from each recording interval


        private int m_index;

        public int LogIndex
        {
            get { return m_index; }
            set { m_index = value; }
        }

        protected AgentLog Logger;

        /// <summary>
        /// Clear on freshly created lists has no effect. Each instance gets a logger named after
        /// its runtime type.
        /// </summary>
        public NA_EventLogQuery()
        {
            m_arrOldEventType = new ArrayList();
            m_arrNewEventType = new ArrayList();

            m_arrOldEventType.Clear();
            m_arrNewEventType.Clear();
            m_Table = new Hashtable();

            m_strWQL = m_strLogName = String.Empty;
            m_iLastRecord = 0;
            m_strLastRecordSignature = string.Empty;

            Type className = GetType();

            Logger = new AgentLog(log4net.LogManager.GetLogger(className));
        }

        public void AddOldEventType(int iType)
        {
            m_arrOldEventType.Add(iType);
        }

        public void AddNewEventType(int iType)
        {
            m_arrNewEventType.Add(iType);
        }

        /// <summary>
        /// For a log named security (any case), a record at level 0 or 4 that has keywords passes
        /// if 1001 is configured and the audit-success bit is set, or if 1002 is configured and the
        /// audit-failure bit is set. In every other case it passes only if its level is in the
        /// list. Example: a security record at level 0 with bit 0x20000000000000 set matches a
        /// query built only from Success, even though 0 is not in that list.
        /// </summary>
        private Boolean IsTypeMatchedNew(byte? entryType, long? keywords)
        {
            //Determine audit success/failure by checking Keyword bits
            bool b = false;
            // A record with no level cannot be matched against the configured types and is rejected.
            if (entryType == null)
            {
                return false;
            }
            int entryTypeInt = entryType.Value;
            bool isSecurityLog = String.Compare(m_strLogName, "security", true) == 0;
            if (keywords != null)
            {
                if (isSecurityLog)
                {
                    if (entryType == 0 || entryType == 4)
                    {
                        //Audit Success
                        if (m_arrNewEventType.Contains(1001))
                        {
                            //Check if has Audit Success (0x20000000000000) keyword
                            b = (keywords & 0x20000000000000L) == 0x20000000000000L;
                        }

                        //Audit Failure
                        if (!b && m_arrNewEventType.Contains(1002))
                        {
                            //Check if has Audit Failure (0x10000000000000) keyword
                            b = (keywords & 0x10000000000000L) == 0x10000000000000L;
                        }
                    }
                }
            }
            if (!b)
            {
                b = m_arrNewEventType.Contains((int)entryType.Value);
            }
            if (Logger.IsDebugEnabled && !b)
            {
                int eventType = entryTypeInt;
                Logger.DebugFormat("IsTypeMatched: rejecting new type:{0}({1})", WinEventLog.NewEventTypeToString(eventType), eventType);
            }
            return b;
        }

        /// <summary>
        /// Compares the entry type's integer value with the old list, with no keyword test.
        /// </summary>
        private Boolean IsTypeMatched(EventLogEntryType entryType)
        {
            bool b = false;
            b = m_arrOldEventType.Contains((int)entryType);

            if (Logger.IsDebugEnabled && b == false)
            {
                int eventType = (int)entryType;
                Logger.DebugFormat("IsTypeMatched: rejecting old type:{0}({1})", WinEventLog.OldEventTypeToString(eventType), eventType);
            }
            return b;
        }

        //For Vista/7/2008
        public void GetNewEvents(EventLogFilter naFilter, EventLogParser parser, string targetURI, bool isLocal)
        {
            // Returns before reading when the shared report count has already reached its maximum.
            // m_Table and the saved position are then left as the previous read set them.
            if (naFilter.CurReportNum >= naFilter.MaxReportNum)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Maximum number of entries to report reached. Skipping {0} log.",
                                       m_strLogName);
                }
                return;
            }
            // The query selects every record in the named log, and all filtering happens in the
            // loop below.
            String query = "*";
            PathType eventLogQueryType = PathType.LogName;
            EventLogQuery eventLogQuery = new EventLogQuery(m_strLogName, eventLogQueryType, query);
            // A session is opened only for a remote target with a non-empty URI. The agent account
            // is split on a backslash: DOMAIN\name gives domain DOMAIN and user name, while a
            // value with no backslash becomes the domain and leaves user null.
            if (!isLocal && !string.IsNullOrEmpty(targetURI))
            {
                string domain = null;
                string user = null;
                string password = CredentialsConfig.Instance.AgentPassword;
                string accountCombined = CredentialsConfig.Instance.AgentUserName;
                string[] accountList = accountCombined.Split('\\');
                if (accountList.Length > 0)
                {
                    domain = accountList[0];
                }
                if (accountList.Length > 1)
                {
                    user = accountList[1];
                }
                // EventLogSession takes the password as a SecureString, so it is copied in one
                // character at a time.
                SecureString securepwd = new SecureString();
                foreach (char c in password)
                {
                    securepwd.AppendChar(c);
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Domain: {0}, User: {1}, targetURI: {2}, isLocal: {3}",
                                        domain, user, targetURI, isLocal.ToString());
                }
                eventLogQuery.Session = new EventLogSession(targetURI, domain, user, securepwd, SessionAuthentication.Negotiate);
            }
            // Newest-first order lets the cutoff and saved-position checks below end the read at
            // the first older record.
            eventLogQuery.ReverseDirection = true;

            EventLogReader reader = null;
            ArrayList arrData = new ArrayList();
            m_Table.Clear();

            try
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.DebugFormat("GetNewEvents: Accessing {0} log...", m_strLogName);
                }

                using (EventLogReader eventLogReader = reader = new EventLogReader(eventLogQuery))
                {
                    //Time between reads (s)
                    TimeSpan readTimeout = new TimeSpan(0, 0, 60);

                    //Used to count new events read
                    int numNewEvents = 0;
                    int iCount = 0;

                    //Get all the Event log elements
                    EventRecord currentRecord = null;
                    UInt32 iRecords = 0;

                    DateTime timeStart = DateTime.Now;

                    DateTime dtCutoff = DateTime.Now;
                    dtCutoff = dtCutoff.Subtract(new TimeSpan(0, naFilter.IgnoreMinute, 0));
                    // At most iChunk records are processed per call: 100 when no position is saved
                    // and 1000 otherwise.
                    UInt32 iChunk = 1000;
                    if (m_iLastRecord == 0)
                    {
                        iChunk = 100;
                    }
                    // saveMaxRecord keeps the starting position for the comparisons, because
                    // m_iLastRecord is only rewritten after the loop.
                    UInt32 saveMaxRecord = m_iLastRecord;
                    long? MaxRecId = 0;
                    // ReadEvent waits up to readTimeout for each record and returns null at the
                    // end of the log, which ends the loop.
                    while ((currentRecord = eventLogReader.ReadEvent(readTimeout)) != null && iRecords++ < iChunk)
                    {
                        //Store latest last record data
                        if (MaxRecId == 0)
                        {
                            // The first record read is the newest, so its RecordId becomes the
                            // next saved position. A null id leaves MaxRecId at 0, so the next
                            // record is tried instead.
                            MaxRecId = currentRecord.RecordId;
                            if (MaxRecId == null)
                            {
                                MaxRecId = 0;
                            }
                        }

                        //Exit loop if we've reached the user's ignore log events cutoff time or record number being looked for
                        DateTime? currentRecTime = currentRecord.TimeCreated;

                        // Example: with IgnoreMinute 720, the first record created more than
                        // twelve hours before the scan ends the read. A record with no creation
                        // time is never stopped by this test.
                        if ((currentRecTime != null) && (currentRecTime < dtCutoff))
                        {
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("Stop reading records: current record time < cutoff time. currentRec:{0} cutoff:{1}",
                                    currentRecTime,
                                    dtCutoff);
                            }
                            break;
                        }
                        // Records at or below the saved position were handled by an earlier read,
                        // and since reading goes newest first, the first one reached ends the
                        // loop. With saveMaxRecord 0 this test never fires.
                        if ((currentRecord.RecordId <= saveMaxRecord))
                        {
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("Stop reading records: current record number <= m_iLastRecord. currentRec:{0} cutoff:{1}",
                                    currentRecord.RecordId,
                                    saveMaxRecord);
                            }
                            break;
                        }

                        if (IsTypeMatchedNew(currentRecord.Level, currentRecord.Keywords))
                        {
                            // The maximum is checked only for records whose type matches, and
                            // before the entry is built or counted.
                            if (naFilter.CurReportNum >= naFilter.MaxReportNum)
                            {
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("Maximum number({0}) of entries to report reached.",
                                                       naFilter.MaxReportNum);
                                }
                                break;
                            }
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("Current record:{0} saveMaxRecord:{1}", currentRecord.RecordId, saveMaxRecord);
                            }

                            //Copy Record to NA_Event class for easier access
                            NA_EventLogEntry mine = new NA_EventLogEntry(currentRecord, m_strLogName, Logger);
                            // The signature is overwritten for each matching record, so after the
                            // loop it belongs to the oldest matching record processed, not to the
                            // record at MaxRecId.
                            m_strLastRecordSignature = mine.MD5Signature;

                            //Check if this row should be retained and logged
                            if (naFilter.IsLogEntryShouldReport(mine, Logger))
                            {
                                numNewEvents++;

                                // If entry not in array then add to arrData else
                                // add a duplicate count to arrData entry.
                                // array to report entries with duplicate entry counts
                                if (m_Table.ContainsKey(mine.Signature))
                                {
                                    // A signature already in m_Table only raises the stored
                                    // entry's duplicate count. The first occurrence also gets
                                    // AddDuplicate before it is stored, and only new signatures
                                    // count toward the report maximum.
                                    var value = ((NA_EventLogEntry)m_Table[mine.Signature]);
                                    value.AddDuplicate();
                                }
                                else
                                {
                                    mine.AddDuplicate();
                                    m_Table.Add(mine.Signature, mine);
                                    naFilter.IncreaseReportCount();
                                }
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("Event Reported - EventID:{0} type:{1} EventSource:{2} DateTime:{3}",
                                                            mine.EventID, mine.Type, mine.Source, mine.TimeStamp.ToString("dd-MMM-yyyy hh:mm:ss"));
                                }
                            }
                        }
                    }
                    // If nothing was read, or every record read had a null id, MaxRecId is still
                    // 0. The position then resets to 0, so the next call uses the 100-record
                    // first-run chunk.
                    m_iLastRecord = (UInt32)MaxRecId;
                    if (Logger.IsDebugEnabled)
                    {
                        DateTime timeEnd = DateTime.Now;
                        TimeSpan timeSpent = timeEnd.Subtract(timeStart);
                        Logger.DebugFormat("Read Runtime: {0}ms", timeSpent.TotalMilliseconds);
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Records read             : ({0})", iRecords);
                        Logger.DebugFormat("Last event record number : ({0})", m_iLastRecord);
                        Logger.DebugFormat("m_strLastRecordSignature : ({0})",
                                           string.IsNullOrEmpty(m_strLastRecordSignature)
                                               ? "null"
                                               : m_strLastRecordSignature);
                    }

                    //warn numbers
                    if (Logger.IsWarnEnabled)
                    {
                        // Duplicates are derived as reported events minus distinct signatures,
                        // e.g. 12 found with 9 distinct gives 3 duplicates.
                        Logger.WarnFormat("{0} events found, {1} duplicates found, {2} events reported.",
                                          numNewEvents, numNewEvents - m_Table.Count, m_Table.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including session or access errors, is logged and swallowed.
                // m_Table keeps whatever was collected, and the position is unchanged if the
                // exception came before the loop finished.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Exception: {0}", ex);
                }
            }
        }

        //For 2003/xp/2000
        public void GetEvents(EventLogFilter naFilter, EventLogParser parser, string targetURI, bool isLocal)
        {
            // Returns before opening the log when the shared report count has already reached its
            // maximum, leaving m_Table as it was.
            if (naFilter.CurReportNum >= naFilter.MaxReportNum)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Maximum number of entries to report reached. Skipping {0} log.",
                                       m_strLogName);
                }
                return;
            }
			// eventLog is declared outside the try so that the finally block can close it if
			// opening or reading Entries throws.
			EventLog eventLog = null;

            EventLogEntryCollection aCol;
            ArrayList arrNewEntries = new ArrayList();

            m_Table.Clear();

            try
            {
                try
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.DebugFormat("GetEvents: Accessing {0} log...", m_strLogName);
                    }

                    // open
                    if (isLocal)
                    {
                        // A local read opens the log by name only. A remote read passes targetURI
                        // as the machine name, without the agent credentials that GetNewEvents
                        // uses.
                        eventLog = new EventLog(m_strLogName);
                    }
                    else
                    {
                        eventLog = new EventLog(m_strLogName, targetURI);
                    }

                    // get the log
                    aCol = eventLog.Entries;

                    // close the log
                    eventLog.Close();
                    eventLog = null;

                    // Counts entries that pass the filter, duplicates included, for the summary
                    // warning.
                    long iNumEvents = 0;
                    //If m_iLastRecord is set to 0 or greater than the total number of records, we will attempt to readback.
                    if (m_iLastRecord == 0 || aCol.Count == 0 || ((aCol.Count > 0) && (m_iLastRecord > aCol[aCol.Count - 1].Index)))
                    {
                        if (aCol.Count > 100)
                        {
                            // Example: with 500 entries the stop record is aCol[401], so the scan
                            // reads aCol[499] down to aCol[402], 98 entries, unless the time
                            // cutoff ends it sooner.
                            m_iLastRecord = (uint)(aCol[aCol.Count - 99].Index);
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("Could not find last record, will rewind 100 records to record {0}", m_iLastRecord);
                            }
                        }
                        else
                        {
                            if (aCol.Count > 0)
                            {
                                // With 1 to 100 entries the oldest entry becomes the stop record,
                                // so it is never read. An empty log leaves the position at 0, and
                                // the loop does not run.
                                m_iLastRecord = (uint)aCol[0].Index;
                            }
                            else
                            {
                                m_iLastRecord = 0;
                            }
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("Could not find last record, rewinding to record {0}", m_iLastRecord);
                            }
                        }
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Collection size          : ({0})", aCol.Count);
                        Logger.DebugFormat("Last record number       : ({0})", m_iLastRecord);
                        Logger.DebugFormat("m_strLastRecordSignature : ({0})",
                                   string.IsNullOrEmpty(m_strLastRecordSignature) ? "null" : m_strLastRecordSignature);
                    }

                    //time process
                    DateTime timeStart = DateTime.Now;

                    //debug
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Info("== Reading records.");
                    }
                    if (Logger.IsDebugEnabled)
                    {
                        timeStart = DateTime.Now;
                    }

                    // The first entry written before the current time minus IgnoreMinute ends the
                    // scan.
                    DateTime dtCutoff = DateTime.Now.Subtract(new TimeSpan(0, naFilter.IgnoreMinute, 0));
                    int iReadCount = 0;
                    //Get all the Event log elements
                    for (int i = aCol.Count - 1; i >= 0; i--)
                    {
                        // The scan runs from the newest index to the oldest, and iReadCount counts
                        // every index visited, including skipped ones.
                        iReadCount++;
                        EventLogEntry eventLogEntry = null;
                        try
                        {
                            // An entry that cannot be fetched is skipped, and the scan goes on.
                            eventLogEntry = aCol[i];
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        //Stop if last record reached(first record read last time) or timecutoff reached
                        if ((eventLogEntry.Index == m_iLastRecord)
                            || (eventLogEntry.TimeWritten < dtCutoff))
                        {
                            //Copy Record to NA_Event class for easier access
                            NA_EventLogEntry mine = new NA_EventLogEntry(eventLogEntry, m_strLogName, Logger);
                            // Reaching the saved record or the cutoff always ends the scan, and
                            // the stopping entry is not collected. The signature check only
                            // decides which warning is logged.
                            if (!string.IsNullOrEmpty(m_strLastRecordSignature)
                                && mine.MD5Signature.Equals(m_strLastRecordSignature))
                            {
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("Found last record {0} in collection[{1}] records read {2}",
                                                      eventLogEntry.Index, i, iReadCount);
                                }
                                break;
                            }

                            bool isLimitedReached = false;
                            if (eventLogEntry.Index == m_iLastRecord)
                            {
                                isLimitedReached = true;
                            }

                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("Stopping on record {0} in collection[{1}] records read {2}: stopped due to: {3}",
                                    eventLogEntry.Index, i, iReadCount, isLimitedReached ? "record count" : "timestamp");
                            }
                            break;
                        }

                        // Only type-matching entries are kept here; the filter and the report
                        // maximum are applied in the second pass.
                        if (IsTypeMatched(eventLogEntry.EntryType))
                        {
                            arrNewEntries.Add(eventLogEntry);
                        }

                        //Sleep a bit if we're running locally to be low-impact
                        if (isLocal && ((i % 50) == 0))
                        {
                            // On a local read, every index divisible by 50 yields the thread's
                            // time slice to other threads.
                            Thread.Sleep(0);
                        }

                    }//end for loop

                    //Stop timer and print log if in debug mode
                    if (Logger.IsDebugEnabled)
                    {
                        DateTime timeEnd = DateTime.Now;
                        TimeSpan timeSpent = timeEnd.Subtract(timeStart);
                        Logger.DebugFormat("Read Runtime: {0}ms", timeSpent.TotalMilliseconds);
                    }
                    //debug
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("== Processing {0} raw records...", arrNewEntries.Count);
                    }
                    if (Logger.IsDebugEnabled)
                    {
                        timeStart = DateTime.Now;
                    }

                    //process the entries
                    for (int i = arrNewEntries.Count - 1; i >= 0; i--)
                    {
                        //Exit loop if we've reached the maximum number to return
                        if (naFilter.CurReportNum >= naFilter.MaxReportNum)
                        {
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("Maximum number({0}) of entries to report reached.",
                                                   naFilter.MaxReportNum);
                            }
                            break;
                        }

                        //Copy Record to NA_Event class for easier access
                        NA_EventLogEntry mine = new NA_EventLogEntry((EventLogEntry)arrNewEntries[i], m_strLogName, Logger);

                        //Update Last Read Record
                        if ((mine.RecordNumber < m_iLastRecord) && (i == 0))
                        {
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.Warn("Eventlog file rollover detected.");
                            }
                            // At i == 0, the newest kept entry, a record number below the saved
                            // one is taken as a rollover and replaces the position; every other
                            // entry can only move the position forward. Example: with the position
                            // at 5000, a newest kept entry numbered 12 sets it to 12.
                            m_iLastRecord = mine.RecordNumber;
                            m_strLastRecordSignature = mine.MD5Signature;
                        }
                        else if (mine.RecordNumber > m_iLastRecord)
                        {
                            // The signature is always set together with the position, so the pair
                            // stays matched for ReportData and the next scan's comparison.
                            m_iLastRecord = mine.RecordNumber;
                            m_strLastRecordSignature = mine.MD5Signature;
                        }

                        //Check if this row should be retained and logged
                        if (naFilter.IsLogEntryShouldReport(mine, Logger))
                        {
                            iNumEvents++;

                            // If entry not in array then add to arrData else
                            // add a duplicate count to arrData entry.
                            // array to report entries with duplicate entry counts
                            if (m_Table.ContainsKey(mine.Signature))
                            {
                                // A repeated signature only raises the stored entry's duplicate
                                // count. A new one is stored after its own AddDuplicate and counts
                                // toward the report maximum.
                                var value = ((NA_EventLogEntry)m_Table[mine.Signature]);
                                value.AddDuplicate();
                            }
                            else
                            {
                                mine.AddDuplicate();
                                m_Table.Add(mine.Signature, mine);
                                naFilter.IncreaseReportCount();
                            }

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("Event Reported - EventID:{0} type:{1} EventSource:{2} Description:{3} DateTime:{4}",
                                                    mine.EventID, mine.Type, mine.Source, mine.Description, mine.TimeStamp.ToString("dd-MMM-yyyy hh:mm:ss"));
                            }

                        }

                        //Sleep a bit if we're running locally to be low-impact
                        if (isLocal && ((i % 50) == 0))
                        {
                            Thread.Sleep(0);
                        }

                    }//end for loop

                    //Stop timer and print log if in debug mode
                    if (Logger.IsDebugEnabled)
                    {
                        DateTime timeEnd = DateTime.Now;
                        TimeSpan timeSpent = timeEnd.Subtract(timeStart);
                        Logger.DebugFormat("Process Runtime: {0}ms", timeSpent.TotalMilliseconds);
                    }

                    //warn numbers
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("{0} events found, {1} duplicates found, {2} events reported.",
                                          iNumEvents, iNumEvents - m_Table.Count, m_Table.Count);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Exception: {0}", ex);
                    }
                }
            }
            finally
            {
                // Closes the log if an exception left it open. On the normal path it was already
                // closed and set to null after Entries was read.
                if (eventLog != null)
                {
                    eventLog.Close();
                }
            }
        }

        //Compose log data for sending
        public void ReportData(ArrayList groupDataList, String taskId, String scanTime, bool bIsNewFormat)
        {
            // Reads m_Table and the saved position left by the last GetEvents or GetNewEvents.
            // Hashtable enumeration order is not defined, so the event rows are not in time order.
            IDictionaryEnumerator enumerator = m_Table.GetEnumerator();

            // for each table item, populate Data and Cooked objects
            while (enumerator.MoveNext())
            {
                NA_EventLogEntry mine = (NA_EventLogEntry)enumerator.Value;

                T_Data tdata = new T_Data();
                // taskId must be a numeric string, because Convert.ToInt32 throws otherwise,
                // before any row is added to groupDataList.
                tdata.TaskID = Convert.ToInt32(taskId);
                tdata.LocalScanTime = scanTime;
                // Each event row carries 13 name/value pairs at fixed positions. WEL_LASTRECORD
                // and its signature hold the fixed values "0" and empty here; the real position
                // goes in the final row.
                tdata.Cooked = new T_Cooked[13];
                for (int i = 0; i < 13; i++)
                {
                    tdata.Cooked[i] = new T_Cooked();
                }
                SetCookData(tdata.Cooked[0], "WEL_LASTRECORD", "0");
                SetCookData(tdata.Cooked[1], "WEL_STATUS", "0");
                SetCookData(tdata.Cooked[2], "WEL_LASTRECORD_SIGNATURE", "");
                SetCookData(tdata.Cooked[3], "WEL_DUPLICATE_COUNT", mine.DuplicatNum.ToString());
                SetCookData(tdata.Cooked[4], "WEL_SOURCE", mine.Source);
                SetCookData(tdata.Cooked[5], "WEL_CATEGORY", mine.Category);
                SetCookData(tdata.Cooked[6], "WEL_EVENTID", mine.EventID.ToString());
                SetCookData(tdata.Cooked[7], "WEL_USER", mine.UserName);
                SetCookData(tdata.Cooked[8], "WEL_COMPUTER", mine.ComputerName);
                SetCookData(tdata.Cooked[9], "WEL_DESC", mine.Description);
                SetCookData(tdata.Cooked[10], "WEL_EVENTLOG_NAME", mine.LogName);
                // The type string is converted with the helper that matches the format the query
                // was parsed in.
                if (bIsNewFormat)
                {
                    SetCookData(tdata.Cooked[11], "WEL_EVENTLOG_TYPE", WinEventLog.NewEventTypeStringToStdString(mine.Type));
                }
                else
                {
                    SetCookData(tdata.Cooked[11], "WEL_EVENTLOG_TYPE", WinEventLog.OldEventTypeStringToStdString(mine.Type));
                }
                string strEventLogTime = mine.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss");
                SetCookData(tdata.Cooked[12], "WEL_EVENTLOG_DATETIME", strEventLogTime);
                // LocalScanTime is replaced with the event's own time, so the scanTime argument
                // survives only on the final row.
                tdata.LocalScanTime = strEventLogTime;

                groupDataList.Add(tdata);
            }


            // One position row is always added, even when no events were collected. It has 12
            // pairs with no date field, sets WEL_DESC to the marker text WEL_LASTRECORD, and
            // carries m_iLastRecord and its signature.
            T_Data tdataLastRecord = new T_Data();
            tdataLastRecord.TaskID = Convert.ToInt32(taskId);
            tdataLastRecord.LocalScanTime = scanTime;
            tdataLastRecord.Cooked = new T_Cooked[12];
            for (int i = 0; i < 12; i++)
            {
                tdataLastRecord.Cooked[i] = new T_Cooked();
            }
            SetCookData(tdataLastRecord.Cooked[0], "WEL_LASTRECORD", m_iLastRecord.ToString());
            SetCookData(tdataLastRecord.Cooked[1], "WEL_STATUS", "0");
            SetCookData(tdataLastRecord.Cooked[2], "WEL_LASTRECORD_SIGNATURE", m_strLastRecordSignature);
            SetCookData(tdataLastRecord.Cooked[3], "WEL_DUPLICATE_COUNT", "0");
            SetCookData(tdataLastRecord.Cooked[4], "WEL_SOURCE", "");
            SetCookData(tdataLastRecord.Cooked[5], "WEL_CATEGORY", "");
            SetCookData(tdataLastRecord.Cooked[6], "WEL_EVENTID", "");
            SetCookData(tdataLastRecord.Cooked[7], "WEL_USER", "");
            SetCookData(tdataLastRecord.Cooked[8], "WEL_COMPUTER", "");
            SetCookData(tdataLastRecord.Cooked[9], "WEL_DESC", "WEL_LASTRECORD");
            SetCookData(tdataLastRecord.Cooked[10], "WEL_EVENTLOG_NAME", m_strLogName);
            SetCookData(tdataLastRecord.Cooked[11], "WEL_EVENTLOG_TYPE", "");

            groupDataList.Add(tdataLastRecord);
        }

        /// <summary>
        /// Fills one pair in place; the T_Cooked object belongs to the caller's row.
        /// </summary>
        private void SetCookData(T_Cooked tCook, String scanDetail, String strVal)
        {
            tCook.ScanDetail = scanDetail;
            tCook.CookedData = strVal;
        }
    }
    #endregion
}
