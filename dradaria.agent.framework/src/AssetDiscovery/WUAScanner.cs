/*
 * Runs Windows Update Agent searches through WUApiLib, turns each update found into an UpdateInfo
 * value, and saves or loads arrays of those values as XML. The collector's own GetAssetDiscoData
 * returns an empty holder, so the work is done by the static methods. DeSerializeObject reads back
 * the XML form SerializeObject writes, so a saved array can be passed with a fresh GetUpdates
 * result to CompareUpdateInfo, which reports whether the set of updates or their statuses differ.
 * The class keeps no state between calls, and each search opens its own update session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using WUApiLib;

using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    public class WUAScanner : BaseAssetCollector
    {
        #region Public class-level variables

        /// <summary>
        /// XmlSerializer writes the public fields but skips properties without setters, so the
        /// saved XML holds only the fields and the read-only properties are recomputed after
        /// loading.
        /// </summary>
        [Serializable] public struct UpdateInfo
        {
            public string Title;
            public string Description;
            public string[] Products;
            public string[] KBArticleIDs;
            public string[] MoreInfoURLs;
            public string CategoryString;
            public bool IsInstalled;
            public UpdateStatus Status;
            public DateTime ReleaseDate;
            /// <summary>
            /// GetUpdates fills this and ReleaseDate from the same LastDeploymentChangeTime, so
            /// after a scan they are equal.
            /// </summary>
            public DateTime? Date;
            public string UpdateID;
						
			// Backwards compatible read only properties
			public Category Category
			{
				// Parsed on every read, so a null or unmatched CategoryString yields
				// Category.Unknown.
				get { return ConvertStringToCategory(CategoryString); }
			}
			public string StatusString
			{
				get { return Status.ToString(); }
			}

            public string ReleaseDateUTCString
            {
                get { return DateUTCString; }
            }

			public string DateUTCString
			{
                // Nullable ToString formats with the current culture, and a Date without a value
                // gives an empty string.
                get { return Date.ToString(); }
			}
        }

        /// <summary>
        /// Matches are exact and case-sensitive, so "security updates" or null falls to Unknown.
        /// Each name maps back through ConvertCategoryToString to the same text.
        /// </summary>
        public static Category ConvertStringToCategory(string category)
        {
            Category categoryToReturn;
            switch (category)
            {
                case "Critical Updates": categoryToReturn = Category.CriticalUpdates; break;
                case "Definition Updates": categoryToReturn = Category.DefinitionUpdates; break;
                case "Drivers": categoryToReturn = Category.Drivers; break;
                case "Feature Packs": categoryToReturn = Category.FeaturePacks; break;
                case "Security Updates": categoryToReturn = Category.SecurityUpdates; break;
                case "Service Packs": categoryToReturn = Category.ServicePacks; break;
                case "Tools": categoryToReturn = Category.Tools; break;
                case "Update Rollups": categoryToReturn = Category.UpdateRollups; break;
                case "Updates": categoryToReturn = Category.Updates; break;
                default: categoryToReturn = Category.Unknown; break;
            }

            return categoryToReturn;
        }

        /// <summary>
        /// Unknown and any undefined numeric value both give "Unknown", which
        /// ConvertStringToCategory turns back into Category.Unknown.
        /// </summary>
        public static string ConvertCategoryToString(Category category)
        {
            string categoryToReturn;
            switch (category)
            {
                case Category.CriticalUpdates: categoryToReturn = "Critical Updates"; break;
                case Category.DefinitionUpdates: categoryToReturn = "Definition Updates"; break;
                case Category.Drivers: categoryToReturn = "Drivers"; break;
                case Category.FeaturePacks: categoryToReturn = "Feature Packs"; break;
                case Category.SecurityUpdates: categoryToReturn = "Security Updates"; break;
                case Category.ServicePacks: categoryToReturn = "Service Packs"; break;
                case Category.Tools: categoryToReturn = "Tools"; break;
                case Category.UpdateRollups: categoryToReturn = "Update Rollups"; break;
                case Category.Updates: categoryToReturn = "Updates"; break;
                default: categoryToReturn = "Unknown"; break;
            }

            return categoryToReturn;
        }

        /// <summary>
        /// Any value outside the enum also gives "Not Installed", the same text as the first case.
        /// </summary>
        public static string ConvertUpdateStatusToString(UpdateStatus status)
        {
            string statusToReturn;
            switch (status)
            {
                case UpdateStatus.NotInstalled: statusToReturn = "Not Installed"; break;
                case UpdateStatus.Installed: statusToReturn = "Installed"; break;
                case UpdateStatus.InstalledWithError: statusToReturn = "Installed w/Error"; break;
                case UpdateStatus.Uninstalled: statusToReturn = "Uninstalled"; break;
                case UpdateStatus.UninstalledWithError: statusToReturn = "Uninstalled w/Error"; break;
                case UpdateStatus.Aborted: statusToReturn = "Aborted"; break;
                case UpdateStatus.Failed: statusToReturn = "Failed"; break;
                case UpdateStatus.NotStarted: statusToReturn = "Not Started"; break;
                case UpdateStatus.InProgress: statusToReturn = "In Progress"; break;
                default: statusToReturn = "Not Installed"; break;
            }

            return statusToReturn;
        }

        /// <summary>
        /// These are mutable statics seeded from AgentFileManager names, so assigning them changes
        /// the path for every later caller.
        /// </summary>
        public static string ServiceFileName = AgentFileManager.FILENAME_WSUSSERVICESCAN;
        public static string AssetFileName = AgentFileManager.FILENAME_WSUSASSETDISCOVERY;

        public enum UpdateSearchFlag
        {
            Installed,
            NotInstalled,
            All
        }

        public enum UpdateStatus
        {
            /// <summary>
            /// Being zero, this is also the status of a default-constructed UpdateInfo.
            /// </summary>
            NotInstalled,       // Default, not installed
            Installed,          // Update is installed
            InstalledWithError, // Install was completed with error
            Uninstalled,        // Update was uninstalled
            UninstalledWithError,// Uninstall with error
            Aborted,            // Installation was aborted
            Failed,             // Installation failed
            NotStarted,         // Installation has not started
            InProgress          // Installation is in progress
        }

        public enum Category
        {
            /// <summary>
            /// Zero makes CriticalUpdates the default enum value, but UpdateInfo never stores a
            /// Category. Its property derives one from CategoryString, so an empty struct reports
            /// Unknown.
            /// </summary>
            CriticalUpdates = 0,
            DefinitionUpdates,
            Drivers,
            FeaturePacks,
            SecurityUpdates,
            ServicePacks,
            Tools,
            UpdateRollups,
            Updates,
            Unknown
        }
        #endregion

        #region Constructor and destructor
        /// <summary>
        /// Private, so only code inside this class can create an instance. It passes the
        /// WsusScanner collector type to the base class.
        /// </summary>
        private WUAScanner():base(AssetDiscoFactory.AssetCollectorType.WsusScanner)
        {          
        }
        #endregion

        #region public overriden functions

        public override T_CimHolder GetAssetDiscoData()
        {
            // The holder is built from a zero-length array. Scan results reach callers only
            // through the static methods.
            List<T_CimData> wsusResults = new List<T_CimData>();
            return new T_CimHolder(wsusResults.ToArray());
        }
        #endregion

        #region public static functions

        /// <summary>
        /// Asks the Windows Update Agent for the updates the flag selects.
        /// </summary>
        public static UpdateInfo[] GetUpdates(UpdateSearchFlag searchFlag)
        {
            string criteria;
            switch (searchFlag)
            {
                // These are Windows Update Agent search criteria strings, with 1 meaning installed
                // and 0 meaning not installed.
                case UpdateSearchFlag.Installed: criteria = "IsInstalled=1"; break;
                case UpdateSearchFlag.NotInstalled: criteria = "IsInstalled=0"; break;
                // All, and any value outside the enum, ask for both installed and not-installed
                // updates.
                default: criteria = "IsInstalled=0 or IsInstalled=1"; break;
            }

            // Search blocks until the agent finishes. Failures from the COM call are not caught
            // here and propagate to the caller.
            IUpdateSearcher searcher = new UpdateSession().CreateUpdateSearcher();
            ISearchResult result = searcher.Search(criteria);

            List<UpdateInfo> updates = new List<UpdateInfo>();
            foreach (IUpdate update in result.Updates)
            {
                UpdateInfo info = new UpdateInfo();
                info.Title = update.Title;
                info.Description = update.Description;
                info.KBArticleIDs = ToArray(update.KBArticleIDs);
                info.MoreInfoURLs = ToArray(update.MoreInfoUrls);
                info.IsInstalled = update.IsInstalled;
                // A scan only produces Installed or NotInstalled. The other statuses are never set
                // by this method.
                info.Status = update.IsInstalled ? UpdateStatus.Installed : UpdateStatus.NotInstalled;
                info.ReleaseDate = update.LastDeploymentChangeTime;
                info.Date = update.LastDeploymentChangeTime;
                info.UpdateID = update.Identity.UpdateID;

                // Products come from the "Product" categories, the category from the classification.
                List<string> products = new List<string>();
                // Product-type categories are collected in order. Only the first
                // UpdateClassification is kept, and if none exists CategoryString stays null.
                foreach (ICategory category in update.Categories)
                {
                    if (category.Type == "Product")
                    {
                        products.Add(category.Name);
                    }
                    else if (category.Type == "UpdateClassification" && info.CategoryString == null)
                    {
                        info.CategoryString = category.Name;
                    }
                }
                info.Products = products.ToArray();
                updates.Add(info);
            }
            return updates.ToArray();
        }

        /// <summary>
        /// True when both sets hold the same updates (by UpdateID) with the same status; two null
        /// sets are equal, a null and a non-null set are not.
        /// </summary>
        public static bool CompareUpdateInfo(UpdateInfo[] updatesA, UpdateInfo[] updatesB)
        {
            // Two nulls compare equal, while exactly one null compares unequal.
            if (updatesA == null || updatesB == null)
            {
                return updatesA == updatesB;
            }
            // After equal lengths, every ID in B must be found in A with the same status, and
            // order is ignored. Duplicate IDs in A collapse to the last status seen. For example,
            // A = [X Installed, X NotInstalled] and B = [X NotInstalled, X NotInstalled] both have
            // length 2 and compare equal.
            if (updatesA.Length != updatesB.Length)
            {
                return false;
            }

            Dictionary<string, UpdateStatus> statusById = new Dictionary<string, UpdateStatus>();
            foreach (UpdateInfo update in updatesA)
            {
                // Null IDs are stored under one shared key instead of being passed to the
                // dictionary as null, which it would reject.
                statusById[update.UpdateID ?? string.Empty] = update.Status;
            }
            foreach (UpdateInfo update in updatesB)
            {
                UpdateStatus status;
                if (!statusById.TryGetValue(update.UpdateID ?? string.Empty, out status) || status != update.Status)
                {
                    return false;
                }
            }
            return true;
        }

        public static void SerializeObject(string filename, UpdateInfo[] objectToSerialize)
        {
            // A bare file name has no folder part, so nothing is created and the file lands in the
            // current directory.
            string folder = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // StreamWriter replaces any existing file at this path.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                new XmlSerializer(typeof(UpdateInfo[])).Serialize(writer, objectToSerialize);
            }
        }

        /// <summary>
        /// Returns an empty array when the file is missing, e.g. before the first scan was saved.
        /// </summary>
        public static UpdateInfo[] DeSerializeObject(string filename)
        {
            // A missing file gives a zero-length array. Compared with any non-empty scan, the
            // length check in CompareUpdateInfo then returns false.
            if (!File.Exists(filename))
            {
                return new UpdateInfo[0];
            }
            using (StreamReader reader = new StreamReader(filename))
            {
                // XML that does not match the UpdateInfo array shape makes XmlSerializer throw
                // InvalidOperationException, which is not caught here.
                return (UpdateInfo[])new XmlSerializer(typeof(UpdateInfo[])).Deserialize(reader);
            }
        }

        /// <summary>
        /// Copies the WUApiLib StringCollection into a plain array in enumeration order, so an
        /// empty collection yields an empty array.
        /// </summary>
        private static string[] ToArray(StringCollection strings)
        {
            List<string> result = new List<string>();
            foreach (string value in strings)
            {
                result.Add(value);
            }
            return result.ToArray();
        }


        #endregion
    }
}
