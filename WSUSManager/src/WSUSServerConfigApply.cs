/*
 * Pushes the settings held in WSUSServerConfigData onto a WSUS server through the Administration
 * API. One call of ApplyServerConfig connects and reads the server configuration and subscription
 * objects. It then edits them section by section (storage, targeting mode, products, languages,
 * classifications, synchronization) and saves both only if the server reports it is ready. Each
 * section catches its own exceptions. The result is a status string: Success, the message of the
 * last section that failed, Server Busy, or Failed when connecting, reading or saving throws. An
 * in-progress flag on the singleton makes a second call during an apply return Success without
 * applying anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ServiceProcess;
using System.Resources;

using log4net;
using Microsoft.UpdateServices.Administration;

using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;

namespace WSUSManager
{
    #region WSUSServerConfigApply Class
    public class WSUSServerConfigApply
    {
        /// <summary>
        /// Tri-state values used in the products, languages and classifications dictionaries; any
        /// other value matches no case and is ignored.
        /// </summary>
        private const String Indeterminate_    = "indeterminate";
        private const String On_      = "on";
        private const String Off_     = "off";
        /// <summary>
        /// Every step returns this text on success, and callers detect failure by comparing against
        /// it with !=, which is a value comparison on strings.
        /// </summary>
        private const String TASK_SUCCESS_MSG = "Success";

        private static readonly WSUSServerConfigApply instance = new WSUSServerConfigApply();

        private AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(WSUSServerConfigApply)));

        /// <summary>
        /// Set by SetServerConfig when it starts and cleared by ApplyServerConfig once it returns;
        /// while it is true, further calls skip the apply.
        /// </summary>
        private bool SetConfigInprogress = false;

        private WSUSServerConfigApply() { }

        public static WSUSServerConfigApply Instance { get { return instance; } }

        /// <summary>
        /// Returns Success without touching the server when an apply is already running; otherwise
        /// it returns the status from SetServerConfig.
        /// </summary>
        public String ApplyServerConfig()
        {
            string returnMsg = TASK_SUCCESS_MSG;

            if (SetConfigInprogress)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ApplyServerConfig : another server config apply is in-progress");
                }
            }
            else
            {
                returnMsg = SetServerConfig();

                // Reached after SetServerConfig returns. That method catches its steps'
                // exceptions, so an error in a step does not leave the flag set.
                SetConfigInprogress = false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ApplyServerConfig : Return message: {0}", returnMsg);
            }
            return returnMsg;
        }

        /// <summary>
        /// Each section has its own try block, so one failing section does not stop the later ones.
        /// The returned message holds the last failure, or success when no section failed.
        /// </summary>
        private String SetServerConfig()
        {
            string returnMsg = TASK_SUCCESS_MSG;

            // Raised here, before connecting, so the whole apply, including the server round
            // trips, counts as in progress.
            SetConfigInprogress = true;

            try
            {
                // Connection details come from WSUSServerConfigData. If connecting throws, the
                // outer catch returns Failed and nothing is changed.
                IUpdateServer           server        = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);
                IUpdateServerConfiguration  configuration = null;
                ISubscription           subscription  = null;

                // Both objects are passed to the sections below, which change them; the Save calls
                // at the end write them back.
                configuration = server.GetConfiguration();
                subscription  = server.GetSubscription();

                //*************************
                // Storage settings
                //*************************

                try
                {
                    // DownloadFromMicrosoftUpdate is nullable. Null leaves storage alone; false
                    // keeps update files on this server, fetched from Microsoft Update; true lets
                    // clients download the files from Microsoft Update.
                    if (WSUSServerConfigData.Instance.DownloadFromMicrosoftUpdate != null)
                    {
                        if (!WSUSServerConfigData.Instance.DownloadFromMicrosoftUpdate.Value)
                        {
                            // Each property is compared before it is set, so values that are
                            // already correct are not reassigned.
                            if (configuration.HostBinariesOnMicrosoftUpdate)
                            {
                                configuration.HostBinariesOnMicrosoftUpdate = false;
                            }
                            if (!configuration.GetContentFromMU)
                            {
                                configuration.GetContentFromMU = true;
                            }
                            // Only in the local-storage case are the express-package and
                            // download-as-needed options copied from the config.
                            if (configuration.DownloadExpressPackages != WSUSServerConfigData.Instance.DownloadExpressPackages)
                            {
                                configuration.DownloadExpressPackages = WSUSServerConfigData.Instance.DownloadExpressPackages;
                            }
                            if (configuration.DownloadUpdateBinariesAsNeeded != WSUSServerConfigData.Instance.DownloadApprovedOnWSUS)
                            {
                                configuration.DownloadUpdateBinariesAsNeeded = WSUSServerConfigData.Instance.DownloadApprovedOnWSUS;
                            }
                        }
                        else
                        {
                            if (!configuration.HostBinariesOnMicrosoftUpdate)
                            {
                                configuration.HostBinariesOnMicrosoftUpdate = true;
                            }
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetServerConfig : Skip download Storage settings.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure part way through keeps any storage properties already changed in
                    // memory, and they are still saved with the rest if the server is Ready.
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("SetServerConfig : Download Storage settings failed : {0}", e);
                    }
                    returnMsg = "Patch storage location config failed";
                }

                //*************************
                // Targeting Mode settings
                //*************************
                try
                {
                    // Forces server-side targeting, where computers are placed in groups on the
                    // server rather than by client-side targeting; nothing is changed if it is
                    // already set.
                    if (configuration.TargetingMode != TargetingMode.Server)
                    {
                        configuration.TargetingMode = TargetingMode.Server;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetServerConfig : Clientside targeting disabled. Make sure the AD is not set to use Clientside Targeting.");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("SetServerConfig : Diabling Clientside targeting failed : {0}", e);
                    }
                    returnMsg = "Disable Clientside targeting failed";
                }

                //*************************
                // Product Category settings
                //*************************
                string stepMsg = SetProductCategory(server, subscription);
                // The helpers return their own status, and only a failure overwrites returnMsg, so
                // with several failures the last one wins.
                if (stepMsg != TASK_SUCCESS_MSG) returnMsg = stepMsg;

                //*************************
                // Update Language settings
                //*************************
                stepMsg = SetLanguages(server, configuration);
                if (stepMsg != TASK_SUCCESS_MSG) returnMsg = stepMsg;

                //*************************
                // Classification settings
                //*************************
                stepMsg = SetUpdateClassification(server, subscription);
                if (stepMsg != TASK_SUCCESS_MSG) returnMsg = stepMsg;
                
                //*************************
                // Sync settings
                //*************************
                try
                {
                    // SyncAutomatic is copied every time; the start time and syncs per day are set
                    // only when automatic synchronization is on.
                    subscription.SynchronizeAutomatically = WSUSServerConfigData.Instance.SyncAutomatic;
                    if (subscription.SynchronizeAutomatically)
                    {
                        // SynchronizeAutomaticallyTimeOfDay value is always set as UTC time
                        subscription.SynchronizeAutomaticallyTimeOfDay = GetDateTimeFromTimeString(WSUSServerConfigData.Instance.FirstSyncStartTime).ToUniversalTime().TimeOfDay;
                        DateTime LocalSysTime = DateTime.Today + (subscription.SynchronizeAutomaticallyTimeOfDay);
                        subscription.NumberOfSynchronizationsPerDay = WSUSServerConfigData.Instance.NoOfSyncsPerDay;
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("SetServerConfig : Sync settings failed : {0}", e);
                    }
                    returnMsg = "Synchronization config failed";
                }

                //*************************
                // Check State and Save Info on Server
                //*************************
                UpdateServerConfigurationState serverState = configuration.GetUpdateServerConfigurationState();
                // Both objects are saved only when the server reports Ready; any other state
                // returns Server Busy, and this method does not save the run's changes.
                if (serverState == UpdateServerConfigurationState.Ready)
                {
                    // The configuration is saved before the subscription; if either Save throws,
                    // the outer catch returns Failed.
                    configuration.Save();
                    subscription.Save();
                }
                else
                {
                    returnMsg = "Server Busy";
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetServerConfig : Exception: {0}", e);
                }
                // Covers connecting, reading the two objects, the state check and saving, and
                // replaces any earlier section message.
                returnMsg = "Failed";
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("SetServerConfig : Return message: {0}", returnMsg);
            }
            return returnMsg;
        }

        /// <summary>
        /// Turns the products dictionary into a new product subscription. The dictionary is keyed
        /// by category GUID with on, off or indeterminate values, or by the key all. Returns
        /// Success, or Products config failed when building or writing the list throws; an empty
        /// dictionary changes nothing.
        /// </summary>
        private String SetProductCategory (IUpdateServer server, ISubscription subscription)
        {
            UpdateCategoryCollection currUpdateCategories = null;
            bool isChangeApplied            = false;
            String returnMsg                = TASK_SUCCESS_MSG;

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SetProductCategory Apply : started");
            }
            Dictionary<string, string>  ProductsCollection  = new Dictionary<string, string>();
            try
            {
                ProductsCollection  = WSUSServerConfigData.Instance.GetProductsCollection();
                if (ProductsCollection.Count > 0)
                {
                    currUpdateCategories                    = subscription.GetUpdateCategories();
                    // Snapshot of subscribed category Ids as Guid.ToString() text, which is
                    // lowercase with hyphens. Keys are matched with Contains, an exact,
                    // case-sensitive comparison, so keys must be in that form to match.
                    List<string> availProductIDCollection   = new List<string>();
                    foreach(IUpdateCategory categoryItem in currUpdateCategories)
                    {
                        availProductIDCollection.Add(categoryItem.Id.ToString());
                    }

                    String prodGUID = null;
                    foreach (KeyValuePair<string, string> productItem in ProductsCollection)
                    {
                        prodGUID        = productItem.Key;
                        // Check for "All" categories item
                        if (prodGUID.Equals("all", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // For all, only the counts are compared. If the subscription holds a
                            // different number of categories than the server, every server
                            // category is subscribed and the method returns at once, dropping
                            // edits from entries seen earlier. Example: 40 of 120 subscribed gives
                            // all 120; 120 of 120 moves on to the next entry.
                            if (currUpdateCategories.Count != server.GetUpdateCategories().Count)
                            {
                                subscription.SetUpdateCategories(server.GetUpdateCategories());
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("SetProductCategory Apply : 'All Products' Completed with update");
                                }
                                return returnMsg;
                            }
                            continue;
                        }
                        switch (productItem.Value)
                        {
                            case Indeterminate_:
                                // Do nothing
                                break;
                            case Off_:
                                // Off removes only a subscribed category, and On adds only a
                                // missing one; both test the snapshot, which is not updated as the
                                // loop edits the collection.
                                if (availProductIDCollection.Contains(prodGUID))
                                {
                                    // new Guid throws on a malformed key; the outer catch then
                                    // handles it and the write is skipped.
                                    IUpdateCategory product = server.GetUpdateCategory(new Guid(prodGUID));
                                    currUpdateCategories.Remove(product);
                                    isChangeApplied = true;
                                }
                                break;
                            case On_:
                                if (!availProductIDCollection.Contains(prodGUID))
                                {
                                    IUpdateCategory product = server.GetUpdateCategory(new Guid(prodGUID));
                                    currUpdateCategories.Add(product);
                                    isChangeApplied = true;
                                }
                                break;
                        }
                    }
                }
                // A separate try logs a failure while writing apart from a failure while building
                // the list; both return the same message.
                try
                {
                    if (isChangeApplied)
                    {
                        // The edited collection replaces the whole product subscription; nothing
                        // is written when no entry changed it.
                        subscription.SetUpdateCategories(currUpdateCategories);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetProductCategory Apply : Completed with update");
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetProductCategory Apply : Completed without update");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("SetProductCategory Apply : Products settings failed : {0}", e);
                    }
                    returnMsg = "Products config failed";
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetProductCategory Apply : Products list generation failed : {0}", e);
                }
                returnMsg = "Products config failed";
            }

            return returnMsg;
        }

        /// <summary>
        /// Applies the languages dictionary, keyed by language code, to the enabled update
        /// languages. The key all switches on all languages; otherwise on and off add and remove
        /// codes. When nothing changes and no requested language is enabled, English is enabled by
        /// default.
        /// </summary>
        private String SetLanguages(IUpdateServer server, IUpdateServerConfiguration configuration)
        {
            StringCollection currLanguages = null;
            bool isChangeApplied = false;
            String returnMsg = TASK_SUCCESS_MSG;
            // Counts requested languages that are enabled after the loop: indeterminate ones that
            // are already enabled, plus every on entry. Zero, with no change made, triggers the
            // English default.
            int count = 0;
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SetLanguages Apply : started");
            }
            Dictionary<String, String> LanguagesCollection = new Dictionary<String, String>();
            try
            {
                // Contains and Remove on this StringCollection are exact, case-sensitive matches,
                // so codes must be spelled as the server returns them.
                currLanguages       = (StringCollection)configuration.GetEnabledUpdateLanguages();
                LanguagesCollection = WSUSServerConfigData.Instance.GetLanguagesCollection();

                if (LanguagesCollection.Count > 0)
                {
                    String LanguageCode = null;
                    foreach (KeyValuePair<string, string> LanguageItem in LanguagesCollection)
                    {
                        LanguageCode = LanguageItem.Key;
                        // If "all" language case , set it to all , no matter waht other languages were selected
                        if (LanguageCode.Equals("all", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Both branches return, so entries after all are never looked at, and
                            // earlier edits to currLanguages are not written.
                            if (!configuration.AllUpdateLanguagesEnabled)
                            {
                                configuration.AllUpdateLanguagesEnabled = true;
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("SetLanguages Apply : 'All Languages' Completed with update");
                                }
                                return returnMsg;
                            }
                            else
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("SetLanguages Apply : 'All Languages' is set already. No update required");
                                }
                                return returnMsg;
                            }
                        }
                        switch (LanguageItem.Value)
                        {
                            // If indeterminate, count it when it is already enabled
                            case Indeterminate_:
                                if (currLanguages.Contains(LanguageCode))
                                {
                                    count++;
                                    // continue goes to the next dictionary entry; an indeterminate
                                    // code that is not enabled just breaks out of the switch and
                                    // is not counted.
                                    continue;
                                }
                                break;
                            case Off_:
                                // Off removes the code only when it is present; a code that is not
                                // enabled is left alone.
                                if (currLanguages.Contains(LanguageCode))
                                {
                                    currLanguages.Remove(LanguageCode);
                                    isChangeApplied = true;
                                }
                                break;
                            case On_:
                                if (!currLanguages.Contains(LanguageCode))
                                {
                                    currLanguages.Add(LanguageCode);
                                    isChangeApplied = true;
                                }
                                // On is counted whether or not it was already enabled.
                                count++;
                                break;
                        }
                    }
                }
                try
                {
                    if (isChangeApplied)
                    {
                        // All languages is turned off so the explicit list takes effect.
                        configuration.AllUpdateLanguagesEnabled = false;
                        configuration.SetEnabledUpdateLanguages(currLanguages);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetLanguages Apply : Completed with update");
                        }
                    }
                    else if (!isChangeApplied && count < 1)
                    {
                        // Since no languages have been selcted at all ,
                        // select "English" by default
                        configuration.AllUpdateLanguagesEnabled = false;
                        // Example: {fr: off} with fr not enabled leaves isChangeApplied false and
                        // count 0, so en is appended to the current list; an empty dictionary does
                        // the same.
                        currLanguages.Add("en");
                        configuration.SetEnabledUpdateLanguages(currLanguages);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetLanguages Apply : No languages selected by the user - Default language is set to 'EN'. Completed with update");
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetLanguages Apply : Completed without update");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("SetLanguages Apply : Language settings failed : {0}", e);
                    }
                    returnMsg = "Language config failed";
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetLanguages Apply : Language list generation failed : {0}", e);
                }
                // Also reached when GetEnabledUpdateLanguages fails or its result is not a
                // StringCollection, since the cast throws.
                returnMsg = "Language config failed";
            }

            return returnMsg;
        }

        /// <summary>
        /// Same scheme as SetProductCategory, applied to update classifications from the
        /// classifications dictionary. Returns Success or UpdateClassification config failed.
        /// </summary>
        private String SetUpdateClassification(IUpdateServer server, ISubscription subscription)
        {
            UpdateClassificationCollection currUpdateClassifications = null;
            bool isChangeApplied = false;
            String returnMsg = TASK_SUCCESS_MSG;
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("SetUpdateClassification Apply : started");
            }
            Dictionary<string, string>  UpdateClassificationsCollection = new Dictionary<string, string>();
            try
            {
                // Unlike the product step, the subscription is read before the dictionary is
                // checked, so a read failure is reported even when there is nothing to apply.
                currUpdateClassifications   = subscription.GetUpdateClassifications();
                UpdateClassificationsCollection = WSUSServerConfigData.Instance.GetClassificationsCollection();
                if (UpdateClassificationsCollection.Count > 0)
                {
                    List<string> availClassificationIDCollection = new List<string>();

                    foreach (IUpdateClassification classificationItem in currUpdateClassifications)
                    {
                        availClassificationIDCollection.Add(classificationItem.Id.ToString());
                    }

                    String prodGUID = null;
                    foreach (KeyValuePair<string, string> classificationItem in UpdateClassificationsCollection)
                    {
                        prodGUID = classificationItem.Key;
                        // If all update classification are required use the one that is retireved from the server
                        if (prodGUID.Equals("all", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Compares the number of subscribed classifications with the server's
                            // total. A mismatch subscribes all of them and returns; equal counts
                            // continue with the next entry.
                            if (availClassificationIDCollection.Count != server.GetUpdateClassifications().Count)
                            {
                                subscription.SetUpdateClassifications((server.GetUpdateClassifications()));
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("SetUpdateClassification Apply : 'All Classification' Completed with update");
                                }
                                return returnMsg;
                            }
                            continue;
                        }
                        switch (classificationItem.Value)
                        {
                            case Indeterminate_:
                                // Do nothing
                                break;
                            case Off_:
                                if (availClassificationIDCollection.Contains(prodGUID))
                                {
                                    // Resolves the key to the server's classification object; a
                                    // malformed GUID throws into the outer catch.
                                    IUpdateClassification UpdateClass = server.GetUpdateClassification(new Guid(prodGUID));
                                    currUpdateClassifications.Remove(UpdateClass);
                                    isChangeApplied = true;
                                }
                                break;
                            case On_:
                                if (!availClassificationIDCollection.Contains(prodGUID))
                                {
                                    IUpdateClassification UpdateClass = server.GetUpdateClassification(new Guid(prodGUID));
                                    currUpdateClassifications.Add(UpdateClass);
                                    isChangeApplied = true;
                                }
                                break;
                        }
                    }
                }
                try
                {
                    if (isChangeApplied)
                    {
                        // The whole collection is written back once, after all entries.
                        subscription.SetUpdateClassifications(currUpdateClassifications);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetUpdateClassification Apply : Completed with update");
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SetUpdateClassification Apply : Completed without update");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("SetUpdateClassification Apply : UpdateClassification settings failed : {0}", e);
                    }
                    returnMsg = "UpdateClassification config failed";
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetUpdateClassification Apply : UpdateClassification list generation failed : {0}", e);
                }
                returnMsg = "UpdateClassification config failed";
            }
            
            return returnMsg;
        }

        /// <summary>
        /// Parses an H:M:S time of day onto today's local date. Null, empty, a string without
        /// exactly three parts, or a part that int.Parse rejects leaves the result at local
        /// midnight today. Example: 06:15:00 gives today 06:15; 25:00:00 gives tomorrow 01:00,
        /// whose TimeOfDay is 01:00.
        /// </summary>
        private DateTime GetDateTimeFromTimeString(String HR24Time)
        {
            DateTime result = DateTime.Today;
            try
            {
                if (!String.IsNullOrEmpty(HR24Time))
                {
                    String[] timeParts = HR24Time.Split(':');
                    if (timeParts.Length == 3)
                    {
                        result += new TimeSpan(int.Parse(timeParts[0]), int.Parse(timeParts[1]), int.Parse(timeParts[2]));
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetServerConfig : Error while converting Sync time. Set the time to current time. Exception: {0}", e);
                }
            }
            return result;
        }

    }
    #endregion
}
