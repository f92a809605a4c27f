/*
 * Converts between the WUApiLib update objects and the agent's own strings, enums and records, and
 * reads facts about the local update service. The category helpers walk a category collection and
 * match each category's Type text against the name of a CategoryType member. The field helpers
 * turn statuses, string collections, reboot behaviour and dates into fixed strings, and
 * FilterUpdateResult builds a new result instead of editing the one passed in. The install-record
 * helpers change the records in place. The service queries read the registry, the service
 * controller and WindowsUpdateAgentInfo, and they return failures as "Unknown: " text rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using WUApiLib;
using dradaria.agent.framework.WindowsUpdate.LocalUpdates;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Conversions between the update service objects and the agent's update records, and facts
    /// about the update service itself.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Service name handed to ServiceController; it is also the display name reported when that
        /// query fails.
        /// </summary>
        private const string WuaServiceName = "wuauserv";
        /// <summary>
        /// Policy key under HKEY_LOCAL_MACHINE; GetUpdateServerUrl reads its WUServer value.
        /// </summary>
        private const string WuPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

        #region Categories
        /// <summary>
        /// Produces the text that ConvertStringToCategory reads back from
        /// UpdateInfo.CategoryString, so the two switches must list the same strings or a round
        /// trip falls through to Unknown.
        /// </summary>
        public string ConvertCategoryToString(Category category)
        {
            switch (category)
            {
                case Category.Critical: return "Critical Updates";
                case Category.Security: return "Security Updates";
                case Category.ServicePack: return "Service Packs";
                case Category.RollUp: return "Update Rollups";
                case Category.FeaturePack: return "Feature Packs";
                case Category.Update: return "Updates";
                case Category.UpdateDefinition: return "Definition Updates";
                case Category.Driver: return "Drivers";
                case Category.Tools: return "Tools";
                // Category.Unknown and any unlisted value both end here.
                default: return "Unknown";
            }
        }

        /// <summary>
        /// The reverse of ConvertCategoryToString; any other text is Unknown.
        /// </summary>
        public static Category ConvertStringToCategory(string category)
        {
            // The match is exact and case-sensitive, and a null string goes to default, so
            // "security updates" and null both give Unknown.
            switch (category)
            {
                case "Critical Updates": return Category.Critical;
                case "Security Updates": return Category.Security;
                case "Service Packs": return Category.ServicePack;
                case "Update Rollups": return Category.RollUp;
                case "Feature Packs": return Category.FeaturePack;
                case "Updates": return Category.Update;
                case "Definition Updates": return Category.UpdateDefinition;
                case "Drivers": return Category.Driver;
                case "Tools": return Category.Tools;
                default: return Category.Unknown;
            }
        }

        /// <summary>
        /// Keeps the name of every category whose Type text equals the enum member's name, for
        /// example CategoryType.Product matches "Product"; the order follows the collection, and
        /// the array is empty when nothing matches.
        /// </summary>
        public string[] GetNamesFromCategory(ICategoryCollection categories, CategoryType type)
        {
            var names = new List<string>();
            foreach (ICategory category in categories)
            {
                if (category.Type == type.ToString())
                {
                    names.Add(category.Name);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Returns an empty string rather than null when the update has no classification, so
        /// callers can store the result directly.
        /// </summary>
        public static string GetClassification(ICategoryCollection categories)
        {
            ICategory category = FirstOfType(categories, CategoryType.UpdateClassification);
            return category == null ? string.Empty : category.Name;
        }

        public static string GetClassificationGuid(ICategoryCollection categories)
        {
            ICategory category = FirstOfType(categories, CategoryType.UpdateClassification);
            return category == null ? string.Empty : category.CategoryID;
        }

        /// <summary>
        /// Same lookup as GetClassification, but for the Product type.
        /// </summary>
        public static string GetProduct(ICategoryCollection categories)
        {
            ICategory category = FirstOfType(categories, CategoryType.Product);
            return category == null ? string.Empty : category.Name;
        }

        public static string GetProductGuid(ICategoryCollection categories)
        {
            ICategory category = FirstOfType(categories, CategoryType.Product);
            return category == null ? string.Empty : category.CategoryID;
        }

        /// <summary>
        /// Shared by the four getters above, and the first match wins: for an update listed under
        /// two products, both the product name and its GUID come from the first one.
        /// </summary>
        private static ICategory FirstOfType(ICategoryCollection categories, CategoryType type)
        {
            foreach (ICategory category in categories)
            {
                if (category.Type == type.ToString())
                {
                    return category;
                }
            }
            return null;
        }
        #endregion

        #region Update fields
        /// <summary>
        /// NotInstalled and any undefined value both become "Not Installed" through the default
        /// branch.
        /// </summary>
        public string ConvertUpdateStatusToString(UpdateStatus status)
        {
            switch (status)
            {
                case UpdateStatus.Installed: return "Installed";
                case UpdateStatus.InstalledWithErrors: return "Installed w/Errors";
                case UpdateStatus.Uninstalled: return "Uninstalled";
                case UpdateStatus.Aborted: return "Aborted";
                case UpdateStatus.Failed: return "Failed";
                case UpdateStatus.InProgress: return "In Progress";
                case UpdateStatus.NeedsManualInstall: return "Needs Manual Install";
                default: return "Not Installed";
            }
        }

        public string ConvertClientToString(WindowsUpdateClient client)
        {
            return client.ToString();
        }

        /// <summary>
        /// Copies the strings in enumeration order; an empty collection gives an empty array, not
        /// null.
        /// </summary>
        public string[] GetStringsFromCollection(StringCollection collection)
        {
            var strings = new List<string>();
            foreach (string value in collection)
            {
                strings.Add(value);
            }
            return strings.ToArray();
        }

        /// <summary>
        /// The strings joined with commas; empty for an empty collection.
        /// </summary>
        public static string MakeString(StringCollection collection)
        {
            var builder = new StringBuilder();
            foreach (string value in collection)
            {
                // A comma goes only before later values, so ("a","b") gives "a,b"; because the
                // test looks at the builder's length, a leading empty value adds no comma: ("",
                // "b") gives "b".
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }
                builder.Append(value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Whether the update carries an install deadline.
        /// </summary>
        public static bool Deadline(object deadline)
        {
            // Any non-null object counts, whatever its value.
            return deadline != null;
        }

        /// <summary>
        /// NeverReboots, AlwaysRequiresReboot or CanRequestReboot.
        /// </summary>
        public static string GetRebootBehaviour(IInstallationBehavior behavior)
        {
            // The RebootBehavior enum names carry the three-letter prefix "irb", which
            // Substring(3) removes; for example irbCanRequestReboot becomes CanRequestReboot.
            return behavior.RebootBehavior.ToString().Substring(3);
        }

        /// <summary>
        /// "yyyy-MM-dd HH:mm:ss", in UTC when toUtc is set.
        /// </summary>
        public string ConvertDateTimeToString(DateTime date, bool toUtc)
        {
            // ToUniversalTime treats a date of Unspecified kind as local time and leaves a Utc
            // date unchanged.
            DateTime value = toUtc ? date.ToUniversalTime() : date;
            // The invariant culture keeps the separators fixed whatever the thread's culture is.
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only the updates found by the given sources.
        /// </summary>
        public UpdateResult FilterUpdateResult(ref UpdateResult result, List<SearchSource> sources)
        {
            // A null Updates array gives an empty array rather than null; the input is not
            // changed, and the Url is copied over. For example, sources {Local} over entries [Wua,
            // Local, Wua] keeps only the middle one, in its original order.
            var filtered = new List<UpdateInfo>();
            if (result.Updates != null)
            {
                foreach (UpdateInfo info in result.Updates)
                {
                    if (sources.Contains(info.SearchSource))
                    {
                        filtered.Add(info);
                    }
                }
            }
            return new UpdateResult { Url = result.Url, Updates = filtered.ToArray() };
        }
        #endregion

        #region Local install records
        /// <summary>
        /// Sets the same origin on every record in place; the list itself is not replaced.
        /// </summary>
        public void AddOrigin(ref List<InstalledUpdateRecord> records, string origin)
        {
            foreach (InstalledUpdateRecord record in records)
            {
                record.Origin = origin;
            }
        }

        /// <summary>
        /// WMI gives InstalledOn as M/d/yyyy or, on old systems, as a hexadecimal FILETIME. Both
        /// become yyyy-MM-dd; anything else is left as it is.
        /// </summary>
        public void CorrectDateForWmi(ref List<InstalledUpdateRecord> records)
        {
            foreach (InstalledUpdateRecord record in records)
            {
                // Null or empty dates are skipped and stay as they are.
                if (string.IsNullOrEmpty(record.InstalledDate))
                {
                    continue;
                }

                DateTime date;
                long fileTime;
                // The date formats are tried before the hex parse because an eight-digit date such
                // as "20190307" is also valid hexadecimal; tried in the other order, it would be
                // read as a FILETIME. "3/7/2019" becomes "2019-03-07".
                if (DateTime.TryParseExact(record.InstalledDate, new[] { "M/d/yyyy", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    record.InstalledDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                else if (long.TryParse(record.InstalledDate, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out fileTime) && fileTime > 0)
                {
                    // The FILETIME is read as UTC and no local offset is applied, so the day
                    // written is the UTC day.
                    record.InstalledDate = DateTime.FromFileTimeUtc(fileTime).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
        }
        #endregion

        #region Update service
        /// <summary>
        /// The update server set by policy (WUServer), else the name of the default service.
        /// </summary>
        public string GetUpdateServerUrl()
        {
            // OpenSubKey returns null when the policy key is absent; that case is handled on the
            // next line.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WuPolicyKey))
            {
                // The "as string" cast makes a value of another registry type count as missing,
                // the same as an absent one.
                string server = key == null ? null : key.GetValue("WUServer") as string;
                return string.IsNullOrEmpty(server) ? "WindowsUpdate" : server;
            }
        }

        public WuaServiceInfo GetWindowsUpdateServiceInfo()
        {
            // GetInfo returns "Unknown: " text instead of throwing, so the version is filled in
            // even when the service query below fails.
            var info = new WuaServiceInfo { Version = GetInfo("ProductVersionString") };
            try
            {
                // Any failure here, such as a missing service, is caught below; the result then
                // carries the service name and the error text in place of the live values.
                using (var controller = new System.ServiceProcess.ServiceController(WuaServiceName))
                {
                    info.DisplayName = controller.DisplayName;
                    info.Status = controller.Status.ToString();
                }
            }
            catch (Exception e)
            {
                info.DisplayName = WuaServiceName;
                info.Status = "Unknown: " + e.Message;
            }
            return info;
        }

        public string GetWuaapiVersion()
        {
            // Each half is fetched separately, so one part can read "Unknown: ..." while the other
            // holds a number; with values 8 and 0 the result is "8.0".
            return GetInfo("ApiMajorVersion") + "." + GetInfo("ApiMinorVersion");
        }

        private static string GetInfo(string identifier)
        {
            try
            {
                // A new WindowsUpdateAgentInfo is created for every call; the invariant culture
                // fixes how numeric results are formatted.
                return Convert.ToString(new WindowsUpdateAgentInfo().GetInfo(identifier), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                return "Unknown: " + e.Message;
            }
        }
        #endregion
    }
}
