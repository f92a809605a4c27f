/*
 * Execute runs tasks one at a time under a lock, then hands each to ExecuteTask. ExecuteTask
 * validates the parameters and reads each detection type from the bridge. It filters the records
 * against the task's mark and turns the new ones into T_Data through AddEvents, NewDetails and
 * ToData. Those three share the scanDetails field, which NewDetails replaces and ToData reads.
 * Deletes are collected during the reads and sent only after every type has been read. The mark is
 * stored only after all deletes succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using dradaria.agent.AVDefender.AVDefenderEventServer;
using dradaria.agent.AVDefenderMaintenance;
using dradaria.agent.AVDefenderMaintenance.ScanManagement;
using dradaria.agent.AVDefenderUtil;
using dradaria.agent.AVDefenderUtil.ServerWorkResults;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.submitter;
using dradaria.agent.framework.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderModule
{
    /// <summary>
    /// The AV events service (901). For every detection type of the task (MALWARE_EVENTS,
    /// QUARANTINE_EVENTS, SCAN_LOG) it reads the events the bridge stored, returns one T_Data per
    /// event that is above the task's high-water mark (the newest record reported so far), moves
    /// the mark and, once all types are read, has the bridge delete the reported records. A bridge that does not answer or
    /// fails gives a "201" reply, a bad parameter a "102" reply.
    /// </summary>
    public class AVDefenderEventsService : AVDefenderAbstractStatusService<string>
    {
        /// <summary>
        /// Detection type and the request that deletes its submitted records.
        /// </summary>
        private static readonly Dictionary<string, string> DeleteRequests = new Dictionary<string, string>
        {
            { "MALWARE_EVENTS", "DELETE_SUBMITTED_MALWARE_EVENTS" },
            { "QUARANTINE_EVENTS", "DELETE_SUBMITTED_QUAR_EVENTS" },
            { "SCAN_LOG", "DELETE_SUBMITTED_SCAN_DETAILS_RECORD" }
        };

        /// <summary>
        /// The high-water mark (record ticks) of each task.
        /// </summary>
        private readonly Dictionary<string, long> highWaterMarks = new Dictionary<string, long>();

        /// <summary>
        /// Runs one task at a time: the instance is shared by all 901 tasks and keeps the task's
        /// ID and details in its fields.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            // The lock is needed because taskID and scanDetails are instance fields. Two
            // concurrent tasks would otherwise overwrite each other's ID and details mid-run.
            lock (highWaterMarks)
            {
                return ExecuteTask(taskParameter);
            }
        }

        private DTOResponse ExecuteTask(DTORequest taskParameter)
        {
            string scanTime = Utility.GetCurrentTimeString();
            try
            {
                // The ID is set before validation so that the 102 and 201 replies below carry it.
                this.taskID = taskParameter.getTaskParameter()[Keys.TASK_ID].ToString();
                AVDefenderEventsServiceParams parameters = new AVDefenderEventsServiceParams();
                string error = parameters.ValidateParams(taskParameter, Logger);
                // ValidateParams returns an empty string when the parameters are valid. Any other
                // text becomes a 102 reply.
                if (error.Length > 0)
                {
                    throw new InvalidParameterException(error);
                }

                long mark;
                // A task not seen before leaves mark at 0, so its first run reports every record
                // with positive ticks.
                highWaterMarks.TryGetValue(this.taskID, out mark);
                // newMark only grows. Example: with mark 100 and records 90, 150 and 120, only 150
                // and 120 are reported, and newMark ends at 150.
                long newMark = mark;
                ArrayList data = new ArrayList();
                List<AVDefenderRequestWorkItem> deletes = new List<AVDefenderRequestWorkItem>();
                IAvDefenderEvents bridge = AVDefenderTasksManager.Instance.Bridge;
                foreach (string type in parameters.DetectionTypesList)
                {
                    if (!DeleteRequests.ContainsKey(type))
                    {
                        // This throws before the deletes and the mark update. Types already read
                        // in this run are therefore neither deleted nor marked, and the whole task
                        // answers 102.
                        throw new InvalidParameterException("Unsupported detection type: " + type);
                    }
                    AVDefenderRequestWorkItem request = AVDefenderTasksManager.NewWorkItem(type);
                    request.FirstScanForService = parameters.FistScanOfTheService;
                    // Quarantine records come from the monitoring-file call, the other types from
                    // GetEventItems. A failed call throws and the task answers 201.
                    ServerWorkResult result = Succeeded(type == "QUARANTINE_EVENTS" ? bridge.GetQuarantineItemsFromMonitoringFile(request) : bridge.GetEventItems(request), type);

                    List<string> reported = new List<string>();
                    // A null event list counts as no records.
                    foreach (AVDefenderEvent record in result.AvDefenderEvents ?? new ArrayList())
                    {
                        // A TimeInTicks that is not a number throws and fails the whole task with
                        // 201, so nothing is deleted.
                        long ticks = long.Parse(record.TimeInTicks);
                        if (ticks > mark)
                        {
                            AddEvents(data, type, record, parameters, scanTime);
                            newMark = Math.Max(newMark, ticks);
                        }
                        // Records at or below the mark are still listed for deletion, because an
                        // earlier run already reported them.
                        reported.Add(record.TimeInTicks);
                    }
                    if (reported.Count > 0)
                    {
                        AVDefenderRequestWorkItem delete = AVDefenderTasksManager.NewWorkItem(DeleteRequests[type]);
                        // The deleted IDs are the records' ticks joined by colons, e.g.
                        // "150:120:90".
                        delete.SubmittedEventIDs = string.Join(":", reported.ToArray());
                        deletes.Add(delete);
                    }
                }
                // Records are deleted only once every type was read and reported.
                foreach (AVDefenderRequestWorkItem delete in deletes)
                {
                    // A failed delete throws before the mark moves. The reply is then 201, and the
                    // next run reports the same records again.
                    Succeeded(bridge.DeletePersistedEvents(delete), delete.Type);
                }
                highWaterMarks[this.taskID] = newMark;
                if (Logger.IsInfoEnabled) Logger.InfoFormat("AVDefenderEventsService: task {0} reports {1} events, high-water mark {2}.", this.taskID, data.Count, newMark);
                // The result is a typed T_Data array, empty when no record passed the mark.
                return new DTOResponse((T_Data[])data.ToArray(typeof(T_Data)));
            }
            catch (InvalidParameterException ipex)
            {
                if (Logger.IsErrorEnabled) Logger.Error(ipex.Message);
                // The 102 prefix marks a parameter error.
                return new DTOResponse(this.taskID, scanTime, "102 " + ipex.Message);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat(" *** ERROR *** AVDefenderEventsService: task {0} failed. Error: {1}", this.taskID, ex.Message);
                // Everything else, including bridge failures and unreadable event JSON, answers
                // with the 201 prefix.
                return new DTOResponse(this.taskID, scanTime, "201 " + ex.Message);
            }
        }

        /// <summary>
        /// Turns an unsuccessful bridge result into an exception carrying the bridge's error text
        /// and the request name.
        /// </summary>
        private static ServerWorkResult Succeeded(ServerWorkResult result, string request)
        {
            if (!result.ServerWorkRequestSucceeded)
            {
                throw new Exception("AV Defender bridge failed " + request + ". " + result.WorkResultError);
            }
            return result;
        }

        /// <summary>
        /// One T_Data per event of the record: each quarantined item, the malware event, or the
        /// summary of the scan log.
        /// </summary>
        private void AddEvents(ArrayList data, string type, AVDefenderEvent record, AVDefenderEventsServiceParams parameters, string scanTime)
        {
            // The record's ticks are read as DateTime ticks and formatted with the invariant
            // culture.
            string time = new DateTime(long.Parse(record.TimeInTicks)).ToString(AVDefenderServiceKeys.DATE_FORMATTER_FOR_EVENT_SUBMITION, CultureInfo.InvariantCulture);
            if (type == "QUARANTINE_EVENTS")
            {
                // Each quarantined item gives its own T_Data, and the item's Error is the action
                // matched against the status lists.
                foreach (QuarantineItem item in AVDefenderEventsProcessor.Instance.ParseQuarantineEventFromJSON(record.EventMessage).Items)
                {
                    NewDetails(time);
                    scanDetails[AVDefenderServiceKeys.AVDEFENDER_ID] = item.Id;
                    scanDetails[AVDefenderServiceKeys.AVDEFENDER_PATH] = item.Path;
                    scanDetails[AVDefenderServiceKeys.AVDEFENDER_THREAT] = item.Threat;
                    scanDetails[AVDefenderServiceKeys.AVDEFENDER_ERROR] = item.Error;
                    data.Add(ToData(parameters, item.Error, scanTime));
                }
            }
            else if (type == "MALWARE_EVENTS")
            {
                // For malware, the event's action field is both the final status and the action
                // matched against the lists.
                JObject malware = JObject.Parse(record.EventMessage);
                NewDetails(time);
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_MALWARE_NAME] = (string)malware["threat"];
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_PATH] = (string)malware["path"];
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_MALWARE_TYPE] = record.Name;
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_MALWARE_FINAL_STATUS] = (string)malware["action"];
                data.Add(ToData(parameters, (string)malware["action"], scanTime));
            }
            else
            {
                // The scan log's summary comes from reading the log file the event names. The
                // event's Runstatus text is the action.
                ScanLogEvent scanLog = JsonConvert.DeserializeObject<ScanLogEvent>(record.EventMessage);
                string html;
                ShortSummary summary;
                using (ScanLogProcessor processor = new ScanLogProcessor())
                {
                    summary = processor.GetScanResults(scanLog.Logfilepath, out html, false);
                }
                NewDetails(time);
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_MALWARE_NAME] = scanLog.Taskname;
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_PATH] = scanLog.Logfilepath;
                scanDetails[AVDefenderServiceKeys.AVDEFENDER_MALWARE_DESCRIPTION] = string.Format("Scanned: {0}, infected: {1}, suspicious: {2}, disinfected: {3}, deleted: {4}, duration: {5} ms",
                    summary.scanned, summary.infected, summary.suspicious, summary.disinfected, summary.deleted, summary.TimeTaken);
                data.Add(ToData(parameters, scanLog.Runstatus.ToString(), scanTime));
            }
        }

        private void NewDetails(string time)
        {
            // Each T_Data starts from a fresh collection holding only the time. ToData reads the
            // current collection, so NewDetails must run before the details are filled.
            scanDetails = new ScanDetailCollection<string>();
            scanDetails[AVDefenderServiceKeys.AVDEFENDER_TIME_STEMP] = time;
        }

        /// <summary>
        /// The details as a T_Data, with the event status the task's action lists give the
        /// action (failed, warning, else normal).
        /// </summary>
        private T_Data ToData(AVDefenderEventsServiceParams parameters, string action, string scanTime)
        {
            // The fail list is checked first, so an action in both lists counts as failed. An
            // action in neither list is normal.
            scanDetails[AVDefenderServiceKeys.AVDEFENDER_EVENT_STATUS] = (parameters.FailStatusList.Contains(action) ? AVDefenderServiceKeys.THRESHOLD_FAILED
                : parameters.WarnStatusList.Contains(action) ? AVDefenderServiceKeys.THRESHOLD_WARNING : AVDefenderServiceKeys.THRESHOLD_NORMAL).ToString();
            PrintLogs();
            List<T_Cooked> cooked = new List<T_Cooked>();
            foreach (KeyValuePair<string, object> detail in scanDetails)
            {
                T_Cooked entry = new T_Cooked();
                entry.ScanDetail = detail.Key;
                // Values are converted with the invariant culture. Convert.ToString turns a null
                // value into an empty string.
                entry.CookedData = Convert.ToString(detail.Value, CultureInfo.InvariantCulture);
                cooked.Add(entry);
            }
            T_Data tdata = new T_Data();
            // A task ID that is not a number throws here, and the task answers 201.
            tdata.TaskID = int.Parse(this.taskID);
            tdata.LocalScanTime = scanTime;
            tdata.Cooked = cooked.ToArray();
            return tdata;
        }
    }
}
