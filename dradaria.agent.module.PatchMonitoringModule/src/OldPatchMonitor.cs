/*
 * Runs a Windows Update scan for a monitoring task and turns the result into one data record of
 * named counts and detail strings. Execute wraps Execute_Specialhandled, which makes sure the
 * update service is running, reads the age limit and type filter from the task's parameter table,
 * and calls PatchDetails. PatchDetails fetches the updates, saves them to a file, compares them
 * with a second saved copy, and tallies the updates that are not installed by category and by age.
 * When the scan fails with an HRESULT error, the service is restarted and the scan retried once. A
 * timestamp kept in the task's parameter table holds back repeated failures until a configured
 * number of minutes has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
namespace dradaria.agent.module.PatchMonitoringModule
{
    #region Module Constroller Class

    /// <summary>
    /// Controls the entire Module as a whole. All public methods are accessible from 
    /// outside the module by supplying the Task Type for any public method.
    /// <seealso cref="dradaria.agent.framework.NBaseModule">For Supported Task Types of an NBaseModule.</seealso> 
    /// </summary>
    public class OldPatchMonitor : NBaseModule
    {
        #region Module Constants <<<
        /// <summary>
        /// Each member's name, produced by ToString, becomes the ScanDetail key of one entry in the
        /// response, so renaming a member changes the key that is sent.
        /// </summary>
        enum ScanDetails
        {
            /// <summary>
            /// Counts every update that is not installed and whose category string is in the task's
            /// type filter.
            /// </summary>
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
            /// <summary>
            /// Counts filtered missing updates that are at least age_limit days old;
            /// PATCH_MISSING_BY_AGE_DETAILS holds one row per such update.
            /// </summary>
            PATCH_BY_AGE_COUNT,
            PATCH_MISSING_BY_AGE_DETAILS
        }
        /// <summary>
        /// Task-parameter key holding a comma-separated list of category strings that limits the
        /// missing and by-age counts.
        /// </summary>
        private const string Patch_Type_List_Key = "Patch_Type_List";


        /// <summary>
        /// Task-parameter key holding the minimum age in days, as text parsed with Int64.Parse,
        /// before a missing update goes into the by-age list.
        /// </summary>
        private const string age_limit_Key = "age_limit";

        private const string SpecialHandlingMessage = "Special Handling Required";
        private const string KBLinkMessage = "Please see KBA #10018 in the N-central online documentation.";
        private const string WUA_SERVICE = "wuauserv";
        /// <summary>
        /// Key added to the task's parameter table to mark when HRESULT failures began; it is
        /// removed after a successful scan or when the suppression window ends.
        /// </summary>
        private const string ERROR_TIME_KEY = "ErrorStartTime";
        private const string DELIMITER = "|||||";
        #endregion
        /// <summary>
        /// Class Constructor - sets the module name.
        /// </summary>
        public OldPatchMonitor()
        {
            moduleName = "PatchMonitoringModule";
        }

        #region Public Methods inherited from NBaseModule <<<

        /// <summary>
        /// This method is a task executed as autonomous
        /// </summary>
        /// <param name="taskParmeter"> the task details</param>
        /// <returns>Response of type <see cref="DTOResponse"/></returns>
        public override DTOResponse Execute(DTORequest taskParmeter)
        {
            // Stays null only if Execute_Specialhandled returns null; any exception it lets escape
            // is turned into a failure response below.
            DTOResponse resultResponse = null;
            try
            {
                resultResponse = Execute_Specialhandled(taskParmeter);
            }
            catch (Exception ex)
            {
                // Builds a text response whose message starts with "201" to mark failure, followed
                // by the exception text and the help message.
                resultResponse = new DTOResponse(taskParmeter.TaskID.ToString(),
                                      Utility.GetCurrentTimeString(), "201 Failed. Exception:" + ex.Message + KBLinkMessage);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Patch Monitoring Status: Failed. TaskID = {0}. Exception: ", taskParmeter.TaskID, ex);
                }
            }
            return resultResponse;
        }

        /// <summary>
        /// Runs the scan with recovery: it checks the service, scans, and on an HRESULT error
        /// restarts the service and retries once, then either reports the error or suppresses it
        /// for a limited time. Errors without HRESULT in the message are reported straight away as
        /// a "201" response.
        /// </summary>
        private DTOResponse Execute_Specialhandled(DTORequest taskParmeter)
        {
            Hashtable ht = null;
            DTOResponse res = null;
            try
            {
                // Flags are cleared before the scan so that only PatchDetails, when it finds a
                // mismatch, can set ServiceFoundNewPatchInfo again during this run.
                DiscoveryConfig.Instance.TurnoffPatchSynFlags();
                ht = taskParmeter.getTaskParameter();
                if (Logger.IsDebugEnabled) Logger.DebugFormat("Patch Monitoring Status: Started. TaskID = {0}", taskParmeter.TaskID);
                // MONITOR OPTION 0
                if (!WUAServiceRunning())
                {
                    // No scan is tried when the service could not be started; the task gets a
                    // "201" response instead.
                    res = new DTOResponse(taskParmeter.TaskID.ToString(),
                                      Utility.GetCurrentTimeString(), "201 Automatic Update service is not running.");

                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("Patch Monitoring Status: Failed. TaskID = {0}. Automatic Update service is not running", taskParmeter.TaskID);
                    return res;
                }
                // A missing or non-numeric age limit makes Int64.Parse throw, and a missing type
                // list makes Split throw inside PatchDetails; both land in the catch below as
                // errors without HRESULT.
                res = PatchDetails(taskParmeter.TaskID, Int64.Parse((string)ht[age_limit_Key]), (string)ht[Patch_Type_List_Key]);

                // A successful scan ends any suppression window, so the next failure starts a new
                // one.
                if (ht.ContainsKey(ERROR_TIME_KEY))
                    ht.Remove(ERROR_TIME_KEY);
            }
            catch (Exception ex)
            {
                // Only errors whose message mentions HRESULT, as COM errors from the update agent
                // do, get a service restart and retry.
                if (ex.Message.Contains("HRESULT"))
                {
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("Error: {0} - {1}",
                                                                  ErrorHandler.ExtractCOMException(ex.Message),
                                                                  ErrorHandler.ErrorLookup(ex));
                    // The stop and the start each wait up to two minutes. If the restart fails,
                    // only a warning is logged and the retry below still runs.
                    try
                    {
                        if (Logger.IsWarnEnabled) Logger.WarnFormat("Restarting {0}...", WUA_SERVICE);
                        ServiceUtil.StopService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));
                        ServiceUtil.StartService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));
                    }
                    catch (Exception error)
                    {
                        if (Logger.IsWarnEnabled) Logger.WarnFormat("Could not restart {0}. Error: {1}",
                                                                    WUA_SERVICE, error.Message);
                    }

                    // The retry runs only after the restarted service has had ten seconds to come
                    // up.
                    Thread.Sleep(10 * 1000); // Wait 10 seconds for Windows Update Service to react.

                    if (Logger.IsWarnEnabled) Logger.Warn("Performing additional scan due to COM exceptions.");
                    try
                    {
                        // The retry uses the same age limit and type list, so a parse error here
                        // behaves like a scan error and goes to the suppression logic.
                        res = PatchDetails(taskParmeter.TaskID, Int64.Parse((string)ht[age_limit_Key]), (string)ht[Patch_Type_List_Key]);
                        if (ht.ContainsKey(ERROR_TIME_KEY))
                            ht.Remove(ERROR_TIME_KEY);
                    }
                    catch (Exception exc)
                    {
                        if (Logger.IsErrorEnabled) Logger.ErrorFormat("Error: {0}", exc.Message);

                        // This branch is reached only when the first error mentioned HRESULT, so
                        // the choice depends on whether a suppression start time is already
                        // stored.
                        if (ex.Message.Contains("HRESULT") && ht.ContainsKey(ERROR_TIME_KEY))
                        {
                            // This means we are in a period of error suppression
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("Error: {0} - {1}",
                                                                         ErrorHandler.ExtractCOMException(
                                                                             exc.Message),
                                                                         ErrorHandler.ErrorLookup(exc));
                            if (Logger.IsWarnEnabled) Logger.WarnFormat("Retry failed.");
                            // The stored time was written in the sortable pattern below and is
                            // read back with DateTime.Parse in local time.
                            DateTime LastError = DateTime.Parse(ht[ERROR_TIME_KEY].ToString());
                            TimeSpan TimeSinceLastError = DateTime.Now - LastError;
                            if (Logger.IsWarnEnabled) Logger.WarnFormat("Checking suppression time(minutes):{0}", TimeSinceLastError.TotalMinutes);
                            // Example with a 60-minute timeout: failures began at 10:00 and the
                            // retry fails at 10:45, giving 45 minutes, so the error is suppressed;
                            // at 11:05 it gives 65 minutes, so the error is sent.
                            if (TimeSinceLastError.TotalMinutes < ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes)
                            {
                                if (Logger.IsWarnEnabled) Logger.WarnFormat("Suppressing HRESULT error code.");
                                // During the window an empty response is returned instead of an
                                // error.
                                res = new DTOResponse();
                            }
                            else
                            {
                                // The response carries the extracted COM code, the looked-up error
                                // text and the help message.
                                if (Logger.IsWarnEnabled) Logger.WarnFormat("Suppression timed out. Sending error to server.");
                                String extMessage = String.Format("201 - Windows Update Error: ({0}) Microsoft Error Message: {1} - {2}", ErrorHandler.ExtractCOMException(exc.Message), ErrorHandler.ErrorLookup(exc), KBLinkMessage);
                                res = new DTOResponse(taskParmeter.TaskID.ToString(),
                                            Utility.GetCurrentTimeString(), extMessage);
                                if (Logger.IsErrorEnabled) Logger.ErrorFormat("Execute Failed: TaskID {0} Error Message: {1}", taskParmeter.TaskID, extMessage);
                                // Clearing the start time means the next failed retry opens a new
                                // suppression window rather than reporting again right away.
                                ht.Remove(ERROR_TIME_KEY);
                            }
                        }
                        else
                        {
                            // This is the first failed retry with no stored start time, so the
                            // window opens now; Add cannot hit a duplicate key because ContainsKey
                            // was false.
                            ht.Add(ERROR_TIME_KEY, DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
                            if (Logger.IsWarnEnabled) Logger.WarnFormat("Starting suppression. Time: {0}", ht[ERROR_TIME_KEY]);
                            // The first failure of a window is also suppressed with an empty
                            // response.
                            res = new DTOResponse();

                        }
                    }
                }
                else
                {
                    // Errors without HRESULT skip the restart and retry and are reported at once.
                    res = new DTOResponse(taskParmeter.TaskID.ToString(),
                                  Utility.GetCurrentTimeString(), "201 " + ex.Message + KBLinkMessage);
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("Execute Failed: TaskID {0} Error Message: {1}", taskParmeter.TaskID, ex.Message);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns true if the update service is running, or if one start attempt with a wait of up
        /// to two minutes leaves it running. Exceptions from StartService are not caught here and
        /// reach the caller's catch.
        /// </summary>
        private bool WUAServiceRunning()
        {
            bool running = false;
            if (ServiceUtil.IsRunning(WUA_SERVICE))
            {
                running = true;
            }
            else
            {
                // Starts the service only when it was found stopped, then checks again whether it
                // is running.
                ServiceUtil.StartService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));
                if (ServiceUtil.IsRunning(WUA_SERVICE))
                {
                    if (Logger.IsInfoEnabled) Logger.Info("Patch Monitoring Status: Windows Update service Started Successfuly.");
                    running = true;
                }
            }
            return running;
        }

        /// <summary>
        /// Scans for software updates and builds one T_Data holding 24 cooked entries, a count and
        /// a detail string for each category plus totals and by-age data. Scan exceptions are
        /// passed up to Execute_Specialhandled for the retry and suppression logic.
        /// </summary>
        private DTOResponse PatchDetails(int taskID, long Limit, string Patch_Type_String)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("Execute: TaskID {0}, Age Limit :{1}, PathTypeFilter: {2}", taskID, Limit, Patch_Type_String);

            List<string> Updatetocheck = new List<string>();

            // The filter is split on commas only, and entries are matched exactly against
            // CategoryString, so in "A, B" the second entry keeps its leading space.
            Updatetocheck.AddRange(Patch_Type_String.Split(','));
            DTOResponse res = null;

            //Byage
            long missed = 0;           //PATCH_MISSING_COUNT
            // The comment beside each counter names the ScanDetails entry its value is sent under.
            long misswitherror = 0;   //PATCH_WITHERROR_COUNT
            long misssecurity = 0;   //PATCH_MISSING_SECURITY_COUNT
            long missCritical = 0;   //PATCH_MISSING_CRITICAL_COUNT
            long misssp = 0;         //PATCH_MISSING_SP_COUNT
            long missrollup = 0;       //PATCH_MISSING_ROLLUP_COUNT
            long missfeaturepack = 0; //PATCH_MISSING_FEATURE_PACK_COUNT
            long missupdate = 0;    //PATCH_MISSING_UPDATE_COUNT
            long missdriver = 0;    //PATCH_MISSING_DRIVER_COUNT
            long missdefination = 0;  //PATCH_MISSING_DEFINITION_FILE_COUNT
            long misstools = 0;       //PATCH_MISSING_TOOLS_COUNT
            long missunknown = 0;     //PATCH_MISSING_UNKNOWN_COUNT
            long missbyage = 0;       //PATCH_BY_AGE_COUNT               

            // Each detail string is the MergeStrings result of its list of rows, one row per
            // update.
            string secdetails, critdetails, spdetails, updatedetails, rollupdetails, featuredetails, driverdetails, Definitiondetails, Toolsdetails, Unknowndetails, ByAgeDetails;
            List<string> secupdate = new List<string>();
            List<string> critupdate = new List<string>();
            List<string> spupdate = new List<string>();
            List<string> rollupupdate = new List<string>();
            List<string> featureupdate = new List<string>();
            List<string> updateupdate = new List<string>();
            List<string> driverupdate = new List<string>();
            List<string> definationupdate = new List<string>();
            List<string> toolsupdate = new List<string>();
            List<string> unknownupdate = new List<string>();
            List<string> MissingbyAge = new List<string>();

            // Null from GetUpdates leaves every count at zero and every detail built from an empty
            // list.
            WUAScanner.UpdateInfo[] allupdates = null;
            try
            {
                //get the avilable updates on this machine
                allupdates = WUAScanner.GetUpdates(WUAScanner.UpdateSearchFlag.Software);
            }
            catch (Exception ex)
            {
                // The exception is passed on so that Execute_Specialhandled can inspect its
                // message for HRESULT.
                throw ex;
            }

            // Each non-empty scan result is written to the service file and compared with the copy
            // read from the asset file.
            if (allupdates != null && allupdates.Length > 0)
            {
                WUAScanner.SerializeObject(WUAScanner.ServiceFileName, allupdates);
                if (!WUAScanner.CompareUpdateInfo(allupdates, WUAScanner.DeSerializeObject(WUAScanner.AssetFileName)))
                {
                    // When the two copies differ, the service-side flag is set, the discovery-side
                    // flag is cleared, and both are saved so the change is kept.
                    DiscoveryConfig.Instance.ServiceFoundNewPatchInfo = true;
                    DiscoveryConfig.Instance.DiscoFoundNewPatchInfo = false;
                    DiscoveryConfig.Instance.Save();
                    if (Logger.IsWarnEnabled) Logger.WarnFormat("PopulatePatchInfo : Asset patch info and Service info are not equal. Set ServiceFoundNewPatchInfo = true");
                }
            }

            if (allupdates != null)
            {
                #region MISSED

                // Sorting by release date puts every detail list in oldest-first order. If the
                // sort throws, the scan continues in the order the data arrived.
                try
                {
                    //sort in asc order
                    Array.Sort(allupdates, (a, b) => (DateTime.Compare(a.ReleaseDate, b.ReleaseDate)));
                }
                catch (Exception ex)
                {
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("Execute: Sorting failed, Continue with unsorted data. Exception:{0}", ex.Message);
                }

                foreach (WUAScanner.UpdateInfo updateinfo in allupdates)
                {
                    // Updates counted as missing are all those not marked Installed, including
                    // those with Error status.
                    if (updateinfo.Status != WUAScanner.UpdateStatus.Installed)
                    {
                        #region Missing by age
                        // Only the total, error and by-age counts obey the type filter; the
                        // category switch below counts every update that is not installed.
                        if (Updatetocheck.Contains(updateinfo.CategoryString))
                        {
                            missed++; //PATCH_MISSING_COUNT
                            // Error-status updates are counted both here and in the total.
                            if (updateinfo.Status == WUAScanner.UpdateStatus.Error)
                                misswitherror++; //PATCH_WITHERROR_COUNT

                            // Age is measured from the release date to the local time now.
                            // Example: an update released 45.6 days ago with Limit 30 passes the
                            // test below.
                            TimeSpan Age = DateTime.Now.Subtract(updateinfo.ReleaseDate);
                            if (Age.TotalDays >= Limit)
                            {
                                // A by-age row has the same eight fields as BuildString plus the
                                // age in days as a ninth field.
                                List<string> hotfix = new List<string>();
                                hotfix.Add(updateinfo.UpdateID);
                                hotfix.Add(updateinfo.Title);
                                hotfix.Add(updateinfo.Description);

                                // Products and links are merged into one field, and an empty
                                // result becomes a hyphen so the field is never blank.
                                hotfix.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.Products)));

                                hotfix.Add(WUAScanner.ConvertCategoryToString(updateinfo.Category));
                                hotfix.Add(updateinfo.ReleaseDate.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
                                hotfix.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.MoreInfoURLs)));
                                hotfix.Add(WUAScanner.ConvertUpdateStatusToString(updateinfo.Status));
                                // The "##" format rounds to whole days, for example 45.6 becomes
                                // "46"; an age below half a day prints as an empty string.
                                hotfix.Add(Age.TotalDays.ToString("##"));
                                // The fields are merged into one row string, which is then added
                                // to the by-age list.
                                string hofixrow = StringUtilities.MergeStrings(hotfix.ToArray());
                                hotfix = null;
                                MissingbyAge.Add(hofixrow.ToString());
                                missbyage++; //PATCH_BY_AGE_COUNT
                                hofixrow = null;
                            }
                        }
                        #endregion

                        // Make the list as per the category of updates Begin    
                        //MISSING.RAWDATA.SECURITY
                        switch (updateinfo.Category)
                        {
                            // Each category both adds a row to its detail list and increments its
                            // count, so a category's count always equals the rows in its list.
                            case WUAScanner.Category.SecurityUpdate:
                                secupdate.Add(BuildString(updateinfo));
                                misssecurity++; //PATCH_MISSING_SECURITY_COUNT
                                break;
                            case WUAScanner.Category.CriticalUpdate:
                                critupdate.Add(BuildString(updateinfo));
                                missCritical++; //PATCH_MISSING_CRITICAL_COUNT
                                break;
                            case WUAScanner.Category.ServicePack:
                                spupdate.Add(BuildString(updateinfo));
                                misssp++; //PATCH_MISSING_SP_COUNT
                                break;
                            //MISSING.RAWDATA.UPDATE
                            case WUAScanner.Category.Update:
                                updateupdate.Add(BuildString(updateinfo));
                                missupdate++; //PATCH_MISSING_UPDATE_COUNT
                                break;
                            case WUAScanner.Category.FeaturePack:
                                featureupdate.Add(BuildString(updateinfo));
                                missfeaturepack++; //PATCH_MISSING_FEATURE_PACK_COUNT
                                break;
                            case WUAScanner.Category.DefinitionUpdate:
                                definationupdate.Add(BuildString(updateinfo));
                                missdefination++; //PATCH_MISSING_DEFINITION_FILE_COUNT
                                break;
                            case WUAScanner.Category.RollUp:
                                rollupupdate.Add(BuildString(updateinfo));
                                missrollup++; //PATCH_MISSING_ROLLUP_COUNT
                                break;
                            case WUAScanner.Category.Driver:
                                driverupdate.Add(BuildString(updateinfo));
                                missdriver++; //PATCH_MISSING_DRIVER_COUNT
                                break;
                            case WUAScanner.Category.Tools:
                                toolsupdate.Add(BuildString(updateinfo));
                                misstools++; //PATCH_MISSING_TOOLS_COUNT
                                break;
                            case WUAScanner.Category.Unknown:
                                unknownupdate.Add(BuildString(updateinfo));
                                missunknown++; //PATCH_MISSING_UNKNOWN_COUNT
                                break;
                            // Categories not named above are left out of every category list but
                            // may still be in the filtered totals.
                            default:
                                break;
                        }
                        // Make the list as per the category of updates End     
                    }
                }
                #endregion
            }

            // Details are merged only after the loop, so each holds the rows in sorted release
            // order.
            ByAgeDetails = StringUtilities.MergeStrings(MissingbyAge.ToArray()); //PATCH_MISSING_BY_AGE_DETAILS
            secdetails = StringUtilities.MergeStrings(secupdate.ToArray()); //PATCH_MISSING_SECURITY_DETAILS
            critdetails = StringUtilities.MergeStrings(critupdate.ToArray()); //PATCH_MISSING_CRITICAL_DETAILS
            spdetails = StringUtilities.MergeStrings(spupdate.ToArray()); //PATCH_MISSING_SP_DETAILS
            updatedetails = StringUtilities.MergeStrings(updateupdate.ToArray()); //PATCH_MISSING_UPDATE_DETAILS
            rollupdetails = StringUtilities.MergeStrings(rollupupdate.ToArray()); //PATCH_MISSING_ROLLUP_DETAILS
            featuredetails = StringUtilities.MergeStrings(featureupdate.ToArray()); //PATCH_MISSING_FEATURE_PACK_DETAILS
            driverdetails = StringUtilities.MergeStrings(driverupdate.ToArray()); //PATCH_MISSING_DRIVER_DETAILS
            Definitiondetails = StringUtilities.MergeStrings(definationupdate.ToArray()); //PATCH_MISSING_DEFINITION_FILE_DETAILS
            Toolsdetails = StringUtilities.MergeStrings(toolsupdate.ToArray()); //PATCH_MISSING_TOOLS_DETAILS
            Unknowndetails = StringUtilities.MergeStrings(unknownupdate.ToArray()); //PATCH_MISSING_UNKNOWN_DETAILS

            #region  Consolidation of .CS

            //Consolidated .CS's | Details
            //Consolidated .CS's | Missed
            //Consolidated .CS's | misswitherror
            T_Data rawData = new T_Data();
            // The record carries the task ID and the local scan time, both set once per scan.
            rawData.TaskID = taskID;
            rawData.LocalScanTime = Utility.GetCurrentTimeString();
            // The entries are appended in a fixed order; because each names its own ScanDetail,
            // the update pair comes before the rollup and feature-pack pairs even though it has
            // higher enum values.
            ArrayList cookedList = new ArrayList();
            T_Cooked scanMissingCountCooked = new T_Cooked();
            // Count values are sent as decimal text from long.ToString.
            scanMissingCountCooked.ScanDetail = ScanDetails.PATCH_MISSING_COUNT.ToString(); //0 
            scanMissingCountCooked.CookedData = missed.ToString();
            cookedList.Add(scanMissingCountCooked);

            T_Cooked withErrorCooked = new T_Cooked();
            withErrorCooked.ScanDetail = ScanDetails.PATCH_WITHERROR_COUNT.ToString();//1 
            withErrorCooked.CookedData = misswitherror.ToString();
            cookedList.Add(withErrorCooked);

            #endregion

            #region  Consolidation of Security .CS

            //Consolidated Security .CS's | secdetails
            //Consolidated Security .CS's | misssecurity

            T_Cooked secScanDetailCooked = new T_Cooked();
            secScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_SECURITY_COUNT.ToString(); //2 
            secScanDetailCooked.CookedData = misssecurity.ToString();
            cookedList.Add(secScanDetailCooked);

            T_Cooked misssecDetailsListCooked = new T_Cooked();
            misssecDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_SECURITY_DETAILS.ToString(); //3
            misssecDetailsListCooked.CookedData = secdetails;
            cookedList.Add(misssecDetailsListCooked);

            #endregion

            #region  Consolidation of Critical .CS

            //Consolidated Critical .CS's | critdetails
            //Consolidated Critical .CS's | missCritical
            T_Cooked critScanDetailCooked = new T_Cooked();
            critScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_CRITICAL_COUNT.ToString(); //4 
            critScanDetailCooked.CookedData = missCritical.ToString();
            cookedList.Add(critScanDetailCooked);

            T_Cooked misscritDetailsListCooked = new T_Cooked();
            misscritDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_CRITICAL_DETAILS.ToString(); // 5
            misscritDetailsListCooked.CookedData = critdetails;
            cookedList.Add(misscritDetailsListCooked);
            #endregion

            #region  Consolidation of Service Pack .CS

            //Consolidated Service Pack .CS's | spdetails
            //Consolidated Service Pack .CS's | misssp
            T_Cooked spScanDetailCooked = new T_Cooked();
            spScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_SP_COUNT.ToString(); //6 
            spScanDetailCooked.CookedData = misssp.ToString();
            cookedList.Add(spScanDetailCooked);

            T_Cooked missspDetailsListCooked = new T_Cooked();
            missspDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_SP_DETAILS.ToString(); //7
            missspDetailsListCooked.CookedData = spdetails;
            cookedList.Add(missspDetailsListCooked);

            #endregion

            #region Consolidation of Update .CS

            //Consolidated Update .CS's | updatedetails
            //Consolidated Update .CS's | missupdate
            T_Cooked updateScanDetailCooked = new T_Cooked();
            // The update pair is appended here, between the service-pack and rollup pairs.
            updateScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_UPDATE_COUNT.ToString();//12
            updateScanDetailCooked.CookedData = missupdate.ToString();
            cookedList.Add(updateScanDetailCooked);

            T_Cooked missupdateDetailsListCooked = new T_Cooked();
            missupdateDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_UPDATE_DETAILS.ToString();//13
            missupdateDetailsListCooked.CookedData = updatedetails;
            cookedList.Add(missupdateDetailsListCooked);

            #endregion

            #region Consolidation of Rollup .CS

            //Consolidated Rollup .CS's | rollupdetails
            //Consolidated Rollup .CS's | missrollup
            T_Cooked rollupScanDetailCooked = new T_Cooked();
            rollupScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_ROLLUP_COUNT.ToString();//8
            rollupScanDetailCooked.CookedData = missrollup.ToString();
            cookedList.Add(rollupScanDetailCooked);

            T_Cooked missrollupDetailsListCooked = new T_Cooked();
            missrollupDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_ROLLUP_DETAILS.ToString();//9
            missrollupDetailsListCooked.CookedData = rollupdetails;
            cookedList.Add(missrollupDetailsListCooked);

            #endregion

            #region Consolidation of Feature Pack .CS

            //Consolidated Feature Pack .CS's | featuredetails
            //Consolidated Feature Pack .CS's | missfeaturepack
            T_Cooked featureScanDetailCooked = new T_Cooked();

            featureScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_FEATURE_PACK_COUNT.ToString(); //10
            featureScanDetailCooked.CookedData = missfeaturepack.ToString();
            cookedList.Add(featureScanDetailCooked);

            T_Cooked missfeatureDetailsListCooked = new T_Cooked();
            missfeatureDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_FEATURE_PACK_DETAILS.ToString(); //11 
            missfeatureDetailsListCooked.CookedData = featuredetails;
            cookedList.Add(missfeatureDetailsListCooked);
            #endregion

            #region Consolidation of Driver .CS

            //Consolidated Driver .CS's | driverdetails
            //Consolidated Driver .CS's | missdriver
            T_Cooked driverScanDetailCooked = new T_Cooked();
            driverScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_DRIVER_COUNT.ToString(); //14
            driverScanDetailCooked.CookedData = missdriver.ToString();
            cookedList.Add(driverScanDetailCooked);

            T_Cooked missdriverDetailsListCooked = new T_Cooked();
            missdriverDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_DRIVER_DETAILS.ToString(); //15
            missdriverDetailsListCooked.CookedData = driverdetails;
            cookedList.Add(missdriverDetailsListCooked);

            #endregion

            #region Consolidation of Defination .CS

            //Consolidated Defination .CS's | Definitiondetails
            //Consolidated Defination .CS's | missdefination
            T_Cooked defScanDetailCooked = new T_Cooked();
            defScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_DEFINITION_FILE_COUNT.ToString();//16
            defScanDetailCooked.CookedData = missdefination.ToString();
            cookedList.Add(defScanDetailCooked);

            T_Cooked missdefDetailsListCooked = new T_Cooked();
            missdefDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_DEFINITION_FILE_DETAILS.ToString();//17
            missdefDetailsListCooked.CookedData = Definitiondetails;
            cookedList.Add(missdefDetailsListCooked);

            #endregion

            #region Consolidation of Tools .CS

            //Consolidated Tools .CS's | Toolsdetails
            //Consolidated Tools .CS's | misstools
            T_Cooked toolsScanDetailCooked = new T_Cooked();
            toolsScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_TOOLS_COUNT.ToString(); //18
            toolsScanDetailCooked.CookedData = misstools.ToString();
            cookedList.Add(toolsScanDetailCooked);

            T_Cooked misstoolsDetailsListCooked = new T_Cooked();
            misstoolsDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_TOOLS_DETAILS.ToString(); //19
            misstoolsDetailsListCooked.CookedData = Toolsdetails;
            cookedList.Add(misstoolsDetailsListCooked);

            #endregion

            #region Consolidation of Unknown .CS

            //Consolidated Unknown .CS's | Unknowndetails
            //Consolidated Unknown .CS's | missunknown
            T_Cooked unknownScanDetailCooked = new T_Cooked();
            unknownScanDetailCooked.ScanDetail = ScanDetails.PATCH_MISSING_UNKNOWN_COUNT.ToString();//20
            unknownScanDetailCooked.CookedData = missunknown.ToString();
            cookedList.Add(unknownScanDetailCooked);

            T_Cooked missunknownDetailsListCooked = new T_Cooked();
            missunknownDetailsListCooked.ScanDetail = ScanDetails.PATCH_MISSING_UNKNOWN_DETAILS.ToString(); //21
            missunknownDetailsListCooked.CookedData = Unknowndetails;
            cookedList.Add(missunknownDetailsListCooked);
            #endregion

            #region Consolidation of ByAge .CS

            T_Cooked byAgeScanDetailCooked = new T_Cooked();
            byAgeScanDetailCooked.ScanDetail = ScanDetails.PATCH_BY_AGE_COUNT.ToString();//22
            byAgeScanDetailCooked.CookedData = missbyage.ToString();
            cookedList.Add(byAgeScanDetailCooked);

            T_Cooked missbyageDetailsCooked = new T_Cooked();
            missbyageDetailsCooked.ScanDetail = ScanDetails.PATCH_MISSING_BY_AGE_DETAILS.ToString(); //23
            missbyageDetailsCooked.CookedData = ByAgeDetails;
            cookedList.Add(missbyageDetailsCooked);

            #endregion

            // This array is filled from the list but not used after it; the response uses the copy
            // made on the next line.
            T_Cooked[] scanMissedCooked = new T_Cooked[cookedList.Count];
            cookedList.CopyTo(scanMissedCooked);

            // The ArrayList is turned into a typed T_Cooked array, which holds all 24 entries
            // appended above.
            rawData.Cooked = (T_Cooked[])cookedList.ToArray(typeof(T_Cooked));
            // The response always wraps exactly one T_Data.
            T_Data[] data = new T_Data[] { rawData };
            res = new DTOResponse(data);
            return res;   
        }

        /// <summary>
        /// Builds the eight-field row for a category list: ID, title, description, products,
        /// category, release date, links and status. It matches the by-age row apart from the age
        /// field.
        /// </summary>
        private string BuildString(WUAScanner.UpdateInfo updateinfo)
        {
            string hofixrow;
            List<string> hotfix = new List<string>();
            hotfix.Add(updateinfo.UpdateID);
            hotfix.Add(updateinfo.Title);
            hotfix.Add(updateinfo.Description);

            hotfix.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.Products)));
            hotfix.Add(WUAScanner.ConvertCategoryToString(updateinfo.Category));
            hotfix.Add(updateinfo.ReleaseDate.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
            hotfix.Add(ReplaceNullWithHyphen(StringUtilities.MergeStrings(updateinfo.MoreInfoURLs)));
            hotfix.Add(WUAScanner.ConvertUpdateStatusToString(updateinfo.Status));
            // The fields are merged in the order they were added, so the positions of the fields
            // are fixed for whatever reads the row.
            hofixrow = StringUtilities.MergeStrings(hotfix.ToArray());

            hotfix = null;

            return hofixrow.ToString();
        }

        /// <summary>
        /// Returns the input unchanged when it has text. For null or empty input it returns a
        /// hyphen passed through MergeStrings, so the placeholder goes through the same merging as
        /// the other fields.
        /// </summary>
        private string ReplaceNullWithHyphen(string input)
        {
            string updatedString = "-";
            if (String.IsNullOrEmpty(input))
                updatedString = StringUtilities.MergeStrings(updatedString);
            else
                updatedString = input;
            return updatedString;
        }
        #endregion
    }

    #endregion
}
