using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.WinEventLogModule
{
    /// <summary>
    /// Event log monitoring module. Each task names up to six logs (Log.N.LogName, Log.N.TypeList, and the
    /// Log.N.LastRecord / Log.N.LastRecordSignature bookmark the previous scan returned) and one filter; the reply
    /// holds one T_Data per distinct new event and, per log, a bookmark record (WEL_LASTRECORD) for the next scan.
    /// The newer reader is used everywhere except on Windows before Vista, which only has the classic one.
    /// </summary>
    public class WinEventLog : NBaseModule
    {
        private static readonly string[] LocalHostNames = { "127.0.0.1", "localhost", "." };

        public WinEventLog()
        {
            this.moduleName = "WinEventLogModule.dll";
        }

        /// <summary>
        /// A bad parameter gives a "102" reply, any other failure a "201" reply.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            DTOResponse response = null;
            string taskID = string.Empty;
            string scanTime = Utility.GetCurrentTimeString();
            try
            {
                taskID = taskParameter.getTaskParameter()[Keys.TASK_ID].ToString();
                bool isNewFormat = IsNewFormat();
                string targetURI = taskParameter.TargetURI;
                bool isLocal = IsLocal(targetURI);

                EventLogParser parser = new EventLogParser();
                ArrayList queries = new ArrayList();
                EventLogFilter filter = new EventLogFilter();
                parser.Parse(taskParameter, queries, filter, isNewFormat);

                ArrayList data = new ArrayList();
                foreach (NA_EventLogQuery query in queries)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("TaskID {0}: reading {1} log of {2}, last record {3}", taskID, query.LogName, isLocal ? "this machine" : targetURI, query.LastRecord);
                    }
                    if (isNewFormat)
                    {
                        query.GetNewEvents(filter, parser, targetURI, isLocal);
                    }
                    else
                    {
                        query.GetEvents(filter, parser, targetURI, isLocal);
                    }
                    query.ReportData(data, taskID, scanTime, isNewFormat);
                }
                response = new DTOResponse((T_Data[])data.ToArray(typeof(T_Data)));
            }
            catch (InvalidParameterException ipex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(ipex.Message);
                }
                response = new DTOResponse(taskID, scanTime, "102 " + ipex.Message);
            }
            catch (MissingParameterException mpex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(mpex.Message);
                }
                response = new DTOResponse(taskID, scanTime, "102 " + mpex.Message);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(ex);
                }
                response = new DTOResponse(taskID, scanTime, "201 " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// False only on Windows NT before version 6 (Vista / 2008), where the newer event log reader is missing.
        /// </summary>
        private static bool IsNewFormat()
        {
            OperatingSystem os = Environment.OSVersion;
            return !(os.Platform == PlatformID.Win32NT && os.Version.Major < 6);
        }

        /// <summary>
        /// True for no target, or a target naming this machine.
        /// </summary>
        private static bool IsLocal(string targetURI)
        {
            if (string.IsNullOrEmpty(targetURI))
            {
                return true;
            }
            string target = targetURI.Trim();
            foreach (string name in LocalHostNames)
            {
                if (string.Equals(target, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return string.Equals(target, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        #region Type strings

        /// <summary>
        /// Name of an event level of the newer reader: 1 Critical, 2 Error, 3 Warning, 0 and 4 Information,
        /// 5 Verbose; "Unknown" for any other level or none.
        /// </summary>
        public static string NewEventTypeToString(int? level)
        {
            switch (level)
            {
                case 1: return "Critical";
                case 2: return "Error";
                case 3: return "Warning";
                case 0:
                case 4: return "Information";
                case 5: return "Verbose";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Name of a classic entry type, as EventLogEntryType names it: 1 Error, 2 Warning, 0 and 4 Information,
        /// 8 SuccessAudit, 16 FailureAudit; "Unknown" for any other value.
        /// </summary>
        public static string OldEventTypeToString(int type)
        {
            switch (type)
            {
                case 1: return "Error";
                case 2: return "Warning";
                case 0:
                case 4: return "Information";
                case 8: return "SuccessAudit";
                case 16: return "FailureAudit";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// The type word the server uses (the words of Log.N.TypeList) for a type from NewEventTypeToString or the
        /// security log's "successaudit" / "failureaudit". Verbose events count as Information; an unknown type is
        /// sent as it is.
        /// </summary>
        public static string NewEventTypeStringToStdString(string type)
        {
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case "critical": return "Critical";
                case "error": return "Error";
                case "warning": return "Warning";
                case "information":
                case "verbose": return "Information";
                case "successaudit": return "Success";
                case "failureaudit": return "Failure";
                default: return type ?? string.Empty;
            }
        }

        /// <summary>
        /// The type word the server uses for a classic entry type name; an unknown type is sent as it is.
        /// </summary>
        public static string OldEventTypeStringToStdString(string type)
        {
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case "error": return "Error";
                case "warning": return "Warning";
                case "information": return "Information";
                case "successaudit": return "Success";
                case "failureaudit": return "Failure";
                default: return type ?? string.Empty;
            }
        }

        #endregion
    }
}
