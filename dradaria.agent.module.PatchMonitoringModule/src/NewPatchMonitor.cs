/*
 * Runs the patch-status scan task for the agent. Execute guards Execute_Specialhandled, which
 * makes sure the Windows Update service is running. It then calls PatchDetails, which scans
 * updates through WindowsUpdate.Instance and packs counts and detail strings into one T_Data of
 * keyed T_Cooked rows. If a scan fails with a message mentioning HRESULT, SEARCH_TIMEOUT or
 * NULL_RESULT, the service is restarted and the scan retried once. If the retry also fails, an
 * ErrorStartTime entry in the task's parameter table times how long errors have been suppressed,
 * and a 201 error goes out only after ApplianceConfig's suppression timeout. Other failures become
 * 201 responses at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.PatchMonitoringModule
{
    public class NewPatchMonitor : NBaseModule
    {
        /// <summary>
        /// Holds a comma-separated list of category names. Each entry is matched exactly against
        /// UpdateInfo.CategoryString.
        /// </summary>
        private const string Patch_Type_List_Key = "Patch_Type_List";
        /// <summary>
        /// Holds a number of days read as a string and parsed with Int64.Parse. A missing or
        /// non-numeric value throws before any scan runs.
        /// </summary>
        private const string age_limit_Key       = "age_limit";

        private const string SpecialHandlingMessage = "Special Handling Required";
        /// <summary>
        /// Appended to failure texts sent back to the server.
        /// </summary>
        private const string KBLinkMessage          = "Please see KBA #10018 in the N-central online documentation.";

        /// <summary>
        /// Service name of the Windows Update agent. It is checked, started and restarted here.
        /// </summary>
        private const string WUA_SERVICE = "wuauserv";

        public NewPatchMonitor()
        {
            // The moduleName field comes from NBaseModule.
            moduleName = "PatchMonitoringModule";
        }

        /// <summary>
        /// The value is a local time written as "yyyy-MM-dd HH:mm:ss" and read back with
        /// DateTime.Parse. While this key is present, the task is inside a suppression window.
        /// </summary>
        private const string ERROR_TIME_KEY = "ErrorStartTime";

        /// <summary>
        /// Any exception that escapes Execute_Specialhandled becomes a response starting "201
        /// Failed. Exception:" with the message. Only the task ID is placed into the log format
        /// string.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParmeter)
        {
            DTOResponse response = null;
            try
            {
                response = Execute_Specialhandled(taskParmeter);
            }
            catch (Exception ex)
            {
                response = new DTOResponse(taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 Failed. Exception:" + ex.Message + KBLinkMessage);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Patch Monitoring Status: Failed. TaskID = {0}. Exception: ", taskParmeter.TaskID, ex);
                }
            }
            
            return response;
        }

        private const string DELIMITER = "|||||";
        
        /// <summary>
        /// Service check, scan, then error handling. The parameter table is changed in place, so
        /// the ErrorStartTime entry added or removed here is what decides suppression on the next
        /// run that gets the same table.
        /// </summary>
        private DTOResponse Execute_Specialhandled(DTORequest taskParmeter)
        {
            Hashtable parameter = null;
            DTOResponse response = null;

            try
            {
                DiscoveryConfig.Instance.TurnoffPatchSynFlags();

                // Fetched first so both the first scan and the retry in the catch read the same
                // age limit and type list.
                parameter = taskParmeter.getTaskParameter();

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Patch Monitoring Status: Started. TaskID = {0}", taskParmeter.TaskID);
                }

                // If the service is down and cannot be started, the method returns a 201 response
                // without scanning and without touching any suppression state.
                if (!WUAServiceRunning())
                {
                    response = new DTOResponse(taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 Automatic Update service is not running.");
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Patch Monitoring Status: Failed. TaskID = {0}. Automatic Update service is not running", taskParmeter.TaskID);
                    }
                    return response;
                }

                // A successful scan removes any ErrorStartTime, ending a running suppression
                // window. The next COM-type failure then starts a new one.
                response = PatchDetails(taskParmeter.TaskID, Int64.Parse((string)parameter[age_limit_Key]), (string)parameter[Patch_Type_List_Key]);
                if (parameter.ContainsKey(ERROR_TIME_KEY))
                {
                    parameter.Remove(ERROR_TIME_KEY);
                }
            }
            catch (Exception ex)
            {
                // Only these three message markers lead to the restart and retry path. Anything
                // else, including a bad age_limit, drops to the else branch and returns a 201
                // straight away.
                if (ex.Message.Contains("HRESULT") || ex.Message.Contains("SEARCH_TIMEOUT") || ex.Message.Contains("NULL_RESULT"))
                {
                    if (Logger.IsErrorEnabled)
                    {
                        // Logs the extracted HRESULT code next to its looked-up text. Either part
                        // is an empty string when nothing is found.
                        Logger.ErrorFormat("Error: {0} - {1}", ErrorHandler.ExtractCOMException(ex.Message), ErrorHandler.ErrorLookup(ex));
                    }

                    // attempt restart before giving up
                    try
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("Restarting {0}...", WUA_SERVICE);
                        }
                        // Stop and start each wait up to two minutes. If the restart throws, that
                        // is only logged as a warning, and the retry below runs anyway.
                        ServiceUtil.StopService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));
                        ServiceUtil.StartService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));
                    }
                    catch (Exception servex)
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("Could not restart {0}. Error: {1}", WUA_SERVICE, servex.Message);
                        }
                    }

                    // Add a retry
                    Thread.Sleep(10000);
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("Performing additional scan due to COM exceptions.");
                    }
                    // After the ten-second pause, the full scan is repeated once with the same age
                    // limit and type filter.
                    try
                    {
                        response = PatchDetails(taskParmeter.TaskID, Int64.Parse((string)parameter[age_limit_Key]), (string)parameter[Patch_Type_List_Key]);
                        // A successful retry also clears the suppression clock, the same as a
                        // first-try success.
                        if (parameter.ContainsKey(ERROR_TIME_KEY))
                        {
                            parameter.Remove(ERROR_TIME_KEY);
                        }
                    }
                    catch (Exception retryex)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("Error: {0}", retryex.Message);
                        }
                        // This tests the first exception, which already passed the same check at
                        // the outer level. So any failure of the retry reaches the suppression
                        // logic, whatever its message.
                        if (ex.Message.Contains("HRESULT") || ex.Message.Contains("SEARCH_TIMEOUT") || ex.Message.Contains("NULL_RESULT"))
                        {
                            // If a start time is already stored, a window is running, and the
                            // elapsed time decides between staying quiet and reporting.
                            if (parameter.ContainsKey(ERROR_TIME_KEY))
                            {
                                // We've been suppressing the error and retesting. Do we continue suppressing or send the error?
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("Error: {0} - {1}", ErrorHandler.ExtractCOMException(retryex.Message), ErrorHandler.ErrorLookup(retryex));
                                }
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("Retry failed.");
                                }
                                // Example with a 60-minute timeout: a window started at 10:00 and
                                // checked at 10:45 gives 45 minutes, so the run is suppressed.
                                // Checked at 11:05, it gives 65 minutes, and the error is sent.
                                DateTime ErrorStartTime = DateTime.Parse(parameter[ERROR_TIME_KEY].ToString());
                                TimeSpan suppressionPeriod = DateTime.Now - ErrorStartTime;
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("Checking suppression time(minutes):{0}", suppressionPeriod.TotalMinutes);
                                }
                                if (suppressionPeriod.TotalMinutes < ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes)
                                {
                                    // Suppress the HRESULT error, continue the suppression countdown
                                    if (Logger.IsWarnEnabled)
                                    {
                                        Logger.WarnFormat("Suppressing HRESULT error code.");
                                    }
                                    // The parameterless response carries no 201 text, so the
                                    // server gets no error for this run.
                                    response = new DTOResponse();
                                }
                                else
                                {
                                    // We've suppressed the error for a set time and the problem remains. Send the error.
                                    if (Logger.IsWarnEnabled)
                                    {
                                        Logger.WarnFormat("Suppression timed out. Sending error to server.");
                                    }
                                    // Builds the reported text from the retry's exception: the
                                    // extracted code, then the looked-up message.
                                    string mainEntry = string.Format("201 - Windows Update Error: ({0}) Microsoft Error Message: {1} - {2}", ErrorHandler.ExtractCOMException(retryex.Message), ErrorHandler.ErrorLookup(retryex), KBLinkMessage);
                                    response = new DTOResponse(taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), mainEntry);
                                    if (Logger.IsErrorEnabled)
                                    {
                                        Logger.ErrorFormat("Execute Failed: TaskID {0} Error Message: {1}", taskParmeter.TaskID, mainEntry);
                                    }
                                    // Clearing the key means the next failing run opens a fresh
                                    // window instead of reporting again at once.
                                    parameter.Remove(ERROR_TIME_KEY);
                                }
                            }
                            else
                            {
                                // Start suppressing the error
                                parameter.Add(ERROR_TIME_KEY, DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
                                // The first failed retry only records the current time and returns
                                // an empty response. Reporting waits for a later failing run that
                                // finds this entry.
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("Starting suppression. Time: {0}", parameter[ERROR_TIME_KEY]);
                                }
                                response = new DTOResponse();
                            }
                        }
                    }
                }
                else
                {
                    // For errors with none of the three markers, no retry and no suppression: the
                    // message goes to the server right away.
                    response = new DTOResponse(taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 " + ex.Message + KBLinkMessage);
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Execute Failed: TaskID {0} Error Message: {1}", taskParmeter.TaskID, ex.Message);
                    }
                }
            }

            return response;
        }


        /// <summary>
        /// Makes one start attempt with a two-minute timeout and then checks the state again. An
        /// exception from StartService is not caught here, so it reaches the caller's catch.
        /// </summary>
        private bool WUAServiceRunning()
        {
            bool servicerunning = false;
            if (ServiceUtil.IsRunning(WUA_SERVICE))
            {
                servicerunning = true;
            }
            else
            {
                ServiceUtil.StartService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));
                if (ServiceUtil.IsRunning(WUA_SERVICE))
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("Patch Monitoring Status: Windows Update service Started Successfuly.");
                    }
                    servicerunning = true;
                }
            }
            return servicerunning;
        }

        /// <summary>
        /// Each member's ToString text is the ScanDetail key of one row that PatchDetails emits.
        /// Renaming a member changes the key sent to the server.
        /// </summary>
        private enum ScanDetails
        {
            PATCH_MISSING_COUNT,
            PATCH_WITHERROR_COUNT,
            PATCH_MISSING_SECURITY_COUNT,
            PATCH_MISSING_SECURITY_DETAILS,
            PATCH_MISSING_CRITICAL_COUNT,
            PATCH_MISSING_CRITICAL_DETAILS,
            PATCH_MISSING_SP_COUNT,
            PATCH_MISSING_SP_DETAILS,
            PATCH_MISSING_ROLLUP_COUNT,
            PATCH_MISSING_ROLLUP_DETAILS,
            PATCH_MISSING_FEATURE_PACK_COUNT,
            PATCH_MISSING_FEATURE_PACK_DETAILS,
            PATCH_MISSING_UPDATE_COUNT,
            PATCH_MISSING_UPDATE_DETAILS,
            PATCH_MISSING_DRIVER_COUNT,
            PATCH_MISSING_DRIVER_DETAILS,
            PATCH_MISSING_DEFINITION_FILE_COUNT,
            PATCH_MISSING_DEFINITION_FILE_DETAILS,
            PATCH_MISSING_TOOLS_COUNT,
            PATCH_MISSING_TOOLS_DETAILS,
            PATCH_MISSING_UNKNOWN_COUNT,
            PATCH_MISSING_UNKNOWN_DETAILS,
            PATCH_BY_AGE_COUNT,
            PATCH_MISSING_BY_AGE_DETAILS,
            SERVER_URL,
            REBOOT_REQUIRED,            
        }

        /// <summary>
        /// Scans once, skips installed updates, and gathers two views of the rest. The first is a
        /// filtered view: all-missing count, manual-install count, and age-limited details for
        /// categories named in Patch_Type_String. The second is an unfiltered per-category count
        /// and detail list.
        /// </summary>
        private DTOResponse PatchDetails(int taskID, long Limit, string Patch_Type_String)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Execute: TaskID {0}, Age Limit :{1}, PathTypeFilter: {2}",
                                    taskID, Limit, Patch_Type_String);
            }
            List<string> filteredList = new List<string>();
            // Split does not trim. "Security, Critical" gives " Critical" with a leading space,
            // which matches no CategoryString, so only Security would be counted.
            filteredList.AddRange(Patch_Type_String.Split(new Char[] { ',' }));

            DTOResponse response = null;

            long NoOfPatch = 0;
            long NotInstalledCount = 0;
            long Security_Count = 0;
            long Critical_Count = 0;
            long U_Count = 0;
            long Rollup_Count = 0;
            long FtrPack_Count = 0;
            long SP_Count = 0;
            long Driver_Count = 0;
            long Definition_Count = 0;
            long Tool_Count = 0;
            long Unknown_Count = 0;
            long byAge_Count = 0;

            string Security_All = string.Empty;
            string Critical_All = string.Empty;
            string SP_All = string.Empty;
            string Rollup_All = string.Empty;
            string FtrPack_All = string.Empty;
            string U_All = string.Empty;
            string Driver_All = string.Empty;
            string Definition_All = string.Empty;
            string Tool_All = string.Empty;
            string Unknown_All = string.Empty;
            string byAge_All = string.Empty;

            List<string> security_Missing_List = new List<string>();
            List<string> critical_Missing_List = new List<string>();
            List<string> SP_Missing_List = new List<string>();
            List<string> rollup_Missing_List = new List<string>();
            List<string> FtrPack_Missing_List = new List<string>();
            List<string> update_Missing_List = new List<string>();
            List<string> driver_Missing_List = new List<string>();
            List<string> definition_Missing_List = new List<string>();
            List<string> tool_Missing_List = new List<string>();
            List<string> unknown_Missing_List = new List<string>();
            List<string> byAge_Missing_List = new List<string>();

            IWindowsUpdate windowsUpdate = WindowsUpdate.Instance;
            UpdateResult updates;
            try
            {
                // A failure here propagates to Execute_Specialhandled. There its message decides
                // whether the service is restarted and the scan retried.
                updates = windowsUpdate.Updates(WindowsUpdateClient.WindowsUpdateAgent, false);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            try
            {
                // Sorts by release date, oldest first, so every detail list comes out in that
                // order. If sorting throws, the scan goes on with the original order.
                Array.Sort(updates.updates, delegate(UpdateInfo a, UpdateInfo b) { return DateTime.Compare(a.ReleaseDate, b.ReleaseDate); });
            }
            catch (Exception singular)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("Execute: Sorting failed, Continue with unsorted data. Exception:{0}", singular.Message);
                }
            }
            foreach (UpdateInfo updateinfo in updates.updates)
            {
                if (updateinfo.Status != UpdateStatus.Installed)
                {
                    #region By Age no details
                    //For Missing count by age
                    if (filteredList.Contains(updateinfo.CategoryString))
                    {
                        // NoOfPatch and NotInstalledCount count only updates whose CategoryString
                        // is in the filter. The per-category counts below ignore the filter.
                        NoOfPatch++;

                        if (updateinfo.Status == UpdateStatus.NeedsManualInstall)
                        {
                            NotInstalledCount++;
                        }

                        // Age is counted in whole or fractional days from the release date to
                        // local now. With Limit 30, an update released 45.2 days ago qualifies and
                        // its age is written as "45". With Limit 0, every filtered update
                        // qualifies, and one under a day old is formatted by "##" as an empty
                        // string.
                        TimeSpan span = DateTime.Now.Subtract(updateinfo.ReleaseDate);
                        if (span.TotalDays >= Limit)
                        {
                            // Same eight fields in the same order as BuildString, plus the age in
                            // days as a ninth field.
                            List<string> byAge = new List<string>();
                            byAge.Add(updateinfo.UpdateID);
                            byAge.Add(updateinfo.Title);
                            byAge.Add(updateinfo.Description);
                            byAge.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.Products)));
                            byAge.Add(WindowsUpdate.Instance.ConvertCategoryToString(updateinfo.Category));
                            byAge.Add(updateinfo.ReleaseDate.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
                            byAge.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.MoreInfoURLs)));
                            byAge.Add(WindowsUpdate.Instance.ConvertUpdateStatusToString(updateinfo.Status));
                            byAge.Add(span.TotalDays.ToString("##"));

                            string age = StringUtilities.MergeStrings(byAge.ToArray());
                            byAge = null;
                            byAge_Missing_List.Add(age.ToString());
                            byAge_Count++;
                            age = null;
                        }
                    }
                    #endregion

                    //Per category missing count
                    switch (updateinfo.Category)
                    {
                        // Each missing update lands in exactly one list by its Category enum
                        // value. A value with no case here is neither counted nor listed.
                        case Category.Security:
                            security_Missing_List.Add(BuildString(updateinfo));
                            Security_Count++;
                            break;

                        case Category.Critical:
                            critical_Missing_List.Add(BuildString(updateinfo));
                            Critical_Count++;
                            break;

                        case Category.ServicePack:
                            SP_Missing_List.Add(BuildString(updateinfo));
                            SP_Count++;
                            break;

                        case Category.RollUp:
                            rollup_Missing_List.Add(BuildString(updateinfo));
                            Rollup_Count++;
                            break;

                        case Category.FeaturePack:
                            FtrPack_Missing_List.Add(BuildString(updateinfo));
                            FtrPack_Count++;
                            break;

                        case Category.Update:
                            update_Missing_List.Add(BuildString(updateinfo));
                            U_Count++;
                            break;

                        case Category.Driver:
                            driver_Missing_List.Add(BuildString(updateinfo));
                            Driver_Count++;
                            break;

                        case Category.Unknown:
                            unknown_Missing_List.Add(BuildString(updateinfo));
                            Unknown_Count++;
                            break;

                        case Category.UpdateDefinition:
                            definition_Missing_List.Add(BuildString(updateinfo));
                            Definition_Count++;
                            break;

                        case Category.Tools:
                            tool_Missing_List.Add(BuildString(updateinfo));
                            Tool_Count++;
                            break;
                    }
                }
            }

            #region Build Cooked Data
            // Each per-category list is merged into one string with MergeStrings, the same joiner
            // that built each entry. Entries and lists are therefore nested through the same
            // routine.
            byAge_All = StringUtilities.MergeStrings(byAge_Missing_List.ToArray());
            Security_All = StringUtilities.MergeStrings(security_Missing_List.ToArray());
            Critical_All = StringUtilities.MergeStrings(critical_Missing_List.ToArray());
            SP_All = StringUtilities.MergeStrings(SP_Missing_List.ToArray());
            Rollup_All = StringUtilities.MergeStrings(rollup_Missing_List.ToArray());
            FtrPack_All = StringUtilities.MergeStrings(FtrPack_Missing_List.ToArray());
            U_All = StringUtilities.MergeStrings(update_Missing_List.ToArray());
            Driver_All = StringUtilities.MergeStrings(driver_Missing_List.ToArray());
            Definition_All = StringUtilities.MergeStrings(definition_Missing_List.ToArray());
            Tool_All = StringUtilities.MergeStrings(tool_Missing_List.ToArray());
            Unknown_All = StringUtilities.MergeStrings(unknown_Missing_List.ToArray());

            // Sent as "1" or "0" under REBOOT_REQUIRED.
            string isRebootRequired_str = WindowsUpdate.Instance.IsRebootAfterLastInstall() ? "1" : "0";
            #endregion

            #region Build Parsed Data
            // One T_Data holds 26 T_Cooked rows, one for each ScanDetails member, each used
            // exactly once.
            T_Data parsedData = new T_Data();
            parsedData.TaskID = taskID;
            parsedData.LocalScanTime = Utility.GetCurrentTimeString();

            // Create list of Cooked objects
            // then convert to array
            ArrayList arrayList_Cooked = new ArrayList();

            // NoOfPatch
            T_Cooked type1 = new T_Cooked();
            // The total of filtered missing updates, not the sum of the per-category counts below.
            type1.ScanDetail = ScanDetails.PATCH_MISSING_COUNT.ToString();
            type1.CookedData = NoOfPatch.ToString();
            arrayList_Cooked.Add(type1);

            T_Cooked type2 = new T_Cooked();
            type2.ScanDetail = ScanDetails.PATCH_WITHERROR_COUNT.ToString();
            // Counts filtered updates whose status is NeedsManualInstall.
            type2.CookedData = NotInstalledCount.ToString();
            arrayList_Cooked.Add(type2);

            T_Cooked type3 = new T_Cooked();
            type3.ScanDetail = ScanDetails.PATCH_MISSING_SECURITY_COUNT.ToString();
            type3.CookedData = Security_Count.ToString();
            arrayList_Cooked.Add(type3);

            T_Cooked type4 = new T_Cooked();
            type4.ScanDetail = ScanDetails.PATCH_MISSING_SECURITY_DETAILS.ToString();
            type4.CookedData = Security_All;
            arrayList_Cooked.Add(type4);

            T_Cooked type5 = new T_Cooked();
            type5.ScanDetail = ScanDetails.PATCH_MISSING_CRITICAL_COUNT.ToString();
            type5.CookedData = Critical_Count.ToString();
            arrayList_Cooked.Add(type5);

            T_Cooked type6 = new T_Cooked();
            type6.ScanDetail = ScanDetails.PATCH_MISSING_CRITICAL_DETAILS.ToString();
            type6.CookedData = Critical_All;
            arrayList_Cooked.Add(type6);

            T_Cooked type7 = new T_Cooked();
            type7.ScanDetail = ScanDetails.PATCH_MISSING_SP_COUNT.ToString();
            type7.CookedData = SP_Count.ToString();
            arrayList_Cooked.Add(type7);

            T_Cooked type8 = new T_Cooked();
            type8.ScanDetail = ScanDetails.PATCH_MISSING_SP_DETAILS.ToString();
            type8.CookedData = SP_All;
            arrayList_Cooked.Add(type8);

            // Update rows come before rollup rows here, unlike the enum order. Each row is named
            // by its ScanDetail key, not by its position.
            T_Cooked type9 = new T_Cooked();
            type9.ScanDetail = ScanDetails.PATCH_MISSING_UPDATE_COUNT.ToString();
            type9.CookedData = U_Count.ToString();
            arrayList_Cooked.Add(type9);

            T_Cooked type10 = new T_Cooked();
            type10.ScanDetail = ScanDetails.PATCH_MISSING_UPDATE_DETAILS.ToString();
            type10.CookedData = U_All;
            arrayList_Cooked.Add(type10);

            T_Cooked type11 = new T_Cooked();
            type11.ScanDetail = ScanDetails.PATCH_MISSING_ROLLUP_COUNT.ToString();
            type11.CookedData = Rollup_Count.ToString();
            arrayList_Cooked.Add(type11);

            T_Cooked type12 = new T_Cooked();
            type12.ScanDetail = ScanDetails.PATCH_MISSING_ROLLUP_DETAILS.ToString();
            type12.CookedData = Rollup_All;
            arrayList_Cooked.Add(type12);

            T_Cooked type13 = new T_Cooked();
            type13.ScanDetail = ScanDetails.PATCH_MISSING_FEATURE_PACK_COUNT.ToString();
            type13.CookedData = FtrPack_Count.ToString();
            arrayList_Cooked.Add(type13);

            T_Cooked type14 = new T_Cooked();
            type14.ScanDetail = ScanDetails.PATCH_MISSING_FEATURE_PACK_DETAILS.ToString();
            type14.CookedData = FtrPack_All;
            arrayList_Cooked.Add(type14);

            T_Cooked type15 = new T_Cooked();
            type15.ScanDetail = ScanDetails.PATCH_MISSING_DRIVER_COUNT.ToString();
            type15.CookedData = Driver_Count.ToString();
            arrayList_Cooked.Add(type15);

            T_Cooked type16 = new T_Cooked();
            type16.ScanDetail = ScanDetails.PATCH_MISSING_DRIVER_DETAILS.ToString();
            type16.CookedData = Driver_All;
            arrayList_Cooked.Add(type16);

            T_Cooked type17 = new T_Cooked();
            type17.ScanDetail = ScanDetails.PATCH_MISSING_DEFINITION_FILE_COUNT.ToString();
            type17.CookedData = Definition_Count.ToString();
            arrayList_Cooked.Add(type17);

            T_Cooked type18 = new T_Cooked();
            type18.ScanDetail = ScanDetails.PATCH_MISSING_DEFINITION_FILE_DETAILS.ToString();
            type18.CookedData = Definition_All;
            arrayList_Cooked.Add(type18);

            T_Cooked type19 = new T_Cooked();
            type19.ScanDetail = ScanDetails.PATCH_MISSING_TOOLS_COUNT.ToString();
            type19.CookedData = Tool_Count.ToString();
            arrayList_Cooked.Add(type19);

            T_Cooked type20 = new T_Cooked();
            type20.ScanDetail = ScanDetails.PATCH_MISSING_TOOLS_DETAILS.ToString();
            type20.CookedData = Tool_All;
            arrayList_Cooked.Add(type20);

            T_Cooked type21 = new T_Cooked();
            type21.ScanDetail = ScanDetails.PATCH_MISSING_UNKNOWN_COUNT.ToString();
            type21.CookedData = Unknown_Count.ToString();
            arrayList_Cooked.Add(type21);

            T_Cooked type22 = new T_Cooked();
            type22.ScanDetail = ScanDetails.PATCH_MISSING_UNKNOWN_DETAILS.ToString();
            type22.CookedData = Unknown_All;
            arrayList_Cooked.Add(type22);

            T_Cooked type23 = new T_Cooked();
            type23.ScanDetail = ScanDetails.PATCH_BY_AGE_COUNT.ToString();
            // Both by-age rows cover only filtered updates that reach the age limit.
            type23.CookedData = byAge_Count.ToString();
            arrayList_Cooked.Add(type23);

            T_Cooked type24 = new T_Cooked();
            type24.ScanDetail = ScanDetails.PATCH_MISSING_BY_AGE_DETAILS.ToString();
            type24.CookedData = byAge_All;
            arrayList_Cooked.Add(type24);

            T_Cooked type25 = new T_Cooked();
            type25.ScanDetail = ScanDetails.SERVER_URL.ToString();
            // Taken from the scan result as it is, with no null replacement.
            type25.CookedData = updates.Url;
            arrayList_Cooked.Add(type25);

            T_Cooked type26 = new T_Cooked();
            type26.ScanDetail = ScanDetails.REBOOT_REQUIRED.ToString();
            type26.CookedData = isRebootRequired_str;
            arrayList_Cooked.Add(type26);

            T_Cooked[] cookedArray = new T_Cooked[arrayList_Cooked.Count];
            arrayList_Cooked.CopyTo(cookedArray);
            // ArrayList.ToArray(Type) builds the typed array stored on the data object. It would
            // throw if any element were not a T_Cooked.
            parsedData.Cooked = (T_Cooked[])(arrayList_Cooked.ToArray(typeof(T_Cooked)));

            T_Data[] parsedDataArray = new T_Data[] { parsedData };
            // The response wraps the single T_Data in a one-element array.
            response = new DTOResponse(parsedDataArray);
            return response;
            #endregion
        }

        /// <summary>
        /// Serializes one missing update into eight merged fields: ID, title, description,
        /// products, category text, release time "yyyy-MM-dd HH:mm:ss", more-info URLs and status
        /// text. Empty product or URL lists are replaced by the hyphen placeholder.
        /// </summary>
        private string BuildString(UpdateInfo updateinfo)
        {
            string result;
            IWindowsUpdate wu = WindowsUpdate.Instance;

            List<string> _patchInfo = new List<string>();
            _patchInfo.Add(updateinfo.UpdateID);
            _patchInfo.Add(updateinfo.Title);
            _patchInfo.Add(updateinfo.Description);
            _patchInfo.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.Products)));
            _patchInfo.Add(wu.ConvertCategoryToString(updateinfo.Category));
            _patchInfo.Add(updateinfo.ReleaseDate.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
            _patchInfo.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.MoreInfoURLs)));
            _patchInfo.Add(wu.ConvertUpdateStatusToString(updateinfo.Status));
            result = StringUtilities.MergeStrings(_patchInfo.ToArray());

            _patchInfo = null;
            return result.ToString() ;
        }


        /// <summary>
        /// For null or empty input, returns "-" passed through MergeStrings rather than a bare
        /// hyphen. The placeholder is encoded the same way as real merged values. Non-empty input
        /// is returned unchanged.
        /// </summary>
        private string ReplaceNullWithHyphen(string input)
        {
            string tempStr = "-";

            if (string.IsNullOrEmpty(input))
            {
                tempStr = StringUtilities.MergeStrings(tempStr);
            }
            else
            {
                tempStr = input;
            }

            return tempStr;
        }        
    }
}
