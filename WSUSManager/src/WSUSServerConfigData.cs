/*
 * Keeps the WSUS server settings as one persisted configuration object and fills it from a
 * received T_Config tree. SetWSUSServerConfig walks the nested entries of the first config and
 * matches each lowercased key1 against the key constants. It converts the first value through
 * GetBoolean, GetNumeric, GetIPFromURL or GenerateCommaSeparated and writes it through a property
 * or public field. Property setters save at once, and a final Save() covers the public fields. The
 * enabled entry starts or stops WsusCommandsManager as it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WSUSManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using dradaria.agent.framework.Configuration;
    using dradaria.agent.framework.serverproxy;

    /// <summary>
    /// Ties this class to WSUSServerConfig.xml in ../config through the ConfigurationFile base;
    /// members marked ConfigurationItem are the settings held in it.
    /// </summary>
    [ConfigurationFileAttribute("WSUSServerConfig.xml", "../config")]
    public class WSUSServerConfigData : ConfigurationFile
    {
        /// <summary>
        /// Keys are matched after key1 is lowercased, so each constant must stay all lowercase to
        /// match at all; an entry whose key matches none is ignored.
        /// </summary>
        private const string SupportedProductsKey = "supportedproducts";
        private const string UpdateClassificationskey = "updateclassifications";
        private const string DownloadApprovedOnWSUSKey = "downloadapprovedonwsus";
        private const string DownloadExpressPackagesKey = "downloadexpresspackages";
        private const string UpdateLanguagesKey = "updatelanguages";
        private const string FirstSyncStartTimeKey = "firstsyncstarttime";
        private const string NoOfSyncsPerDayKey = "noofsynsperday";
        private const string PortKey = "port";
        private const string urlKey = "url";
        private const string EnabledKey = "enabled";
        private const string DownloadFromMicrosoftUpdateKey = "downloadfrommicrosoftupdate";

        /// <summary>
        /// Created eagerly once; with the constructor private, Instance is the only way in, so
        /// every caller shares one copy of the settings.
        /// </summary>
        private static readonly WSUSServerConfigData instance = new WSUSServerConfigData();

        [ConfigurationItem]
        private string supportedProducts = null;
        [ConfigurationItem]
        private string updateClassifications = null;
        [ConfigurationItem]
        private bool? downloadFromMicrosoftUpdate = null;
        [ConfigurationItem]
        private bool downloadExpressPackages = false;
        [ConfigurationItem]
        private int noOfSyncsPerDay = 1;
        [ConfigurationItem]
        private string firstSyncStartTime = null;
        [ConfigurationItem]
        private string updateLanguages = null;
        [ConfigurationItem]
        private bool downloadApprovedOnWSUS = false;
        [ConfigurationItem]
        private bool syncAutomatic = false;
        /// <summary>
        /// Enabled, IP and Port are public fields, so assigning them does not call Save().
        /// </summary>
        [ConfigurationItem]
        public bool Enabled = false;
        [ConfigurationItem]
        public string IP = "127.0.0.1";
        [ConfigurationItem]
        public int Port = 80;
        [ConfigurationItem]
        private DictionarySerializable<string, string> ProductsCollection = new DictionarySerializable<string, string>();
        [ConfigurationItem]
        private DictionarySerializable<string, string> ClassificationsCollection = new DictionarySerializable<string, string>();
        [ConfigurationItem]
        private DictionarySerializable<string, string> LanguagesCollection = new DictionarySerializable<string, string>();
        [ConfigurationItem]
        public DateTime LastWSUSSyncTime = DateTime.Now;
        private WSUSServerConfigData() { }

        public static WSUSServerConfigData Instance
        {
            get { return instance; }
        }

        public string SupportedProducts
        {
            get { return supportedProducts; }
            set
            {
                supportedProducts = value;
                // Each setter persists immediately, so SetWSUSServerConfig may write once per
                // recognised entry and once more at the end.
                Save();
            }
        }

        public string UpdateClassifications
        {
            get { return updateClassifications; }
            set
            {
                updateClassifications = value;
                Save();
            }
        }
        /// <summary>
        /// To support null and boolean.
        /// </summary>
        public bool? DownloadFromMicrosoftUpdate
        {
            get { return downloadFromMicrosoftUpdate; }
            set
            {
                downloadFromMicrosoftUpdate = value; Save();
            }
        }


        public bool DownloadExpressPackages
        {
            get { return downloadExpressPackages; }
            set { downloadExpressPackages = value; Save(); }
        }
        /// <summary>
        /// to prevent number out of range exception when not configured
        /// </summary>
        public int NoOfSyncsPerDay
        {
            get { return noOfSyncsPerDay; }
            set { 
                noOfSyncsPerDay = value; 
                Save(); 
            }
        }

        public string FirstSyncStartTime
        {
            get
            {
                return firstSyncStartTime;
            }
            set
            {
                firstSyncStartTime = value;
                Save();
            }
        }

        public string UpdateLanguages
        {
            get
            {
                return updateLanguages;
            }
            set { updateLanguages = value; Save(); }
        }


        public bool DownloadApprovedOnWSUS
        {
            get
            {
                return downloadApprovedOnWSUS;
            }
            set
            {
                downloadApprovedOnWSUS = value;
                Save();
            }
        }


        /// <summary>
        /// Required for synconwsusstarup to determine which products properties needs to sync after configuration is changed.
        /// </summary>
        public bool SyncAutomatic
        {
            get
            {
                return syncAutomatic;
            }
            set
            {
                syncAutomatic = value;
                Save();
            }
        }

        /// <summary>
        /// Adds without calling Save(); the collections are emptied at the start of each non-empty
        /// SetWSUSServerConfig, so they hold only the latest configuration's pairs.
        /// </summary>
        public void SetProductsCollection(string ProductID, string State)
        {
            ProductsCollection.Add(ProductID, State);
        }
        public Dictionary<string, string> GetProductsCollection()
        {
            return ProductsCollection;
        }

        public void SetClassificationsCollection(string ClassificationID, string State)
        {
            ClassificationsCollection.Add(ClassificationID, State);
        }
        public Dictionary<string, string> GetClassificationsCollection()
        {
            return ClassificationsCollection;
        }

        public void SetLanguagesCollection(string LanguageID, string State)
        {
            LanguagesCollection.Add(LanguageID, State);
        }
        public Dictionary<string, string> GetLanguagesCollection()
        {
            return LanguagesCollection;
        }

        /// <summary>
        /// Only configAry[0] is read; each nested entry needs key1 and, for recognised keys, at
        /// least one item in values.
        /// </summary>
        public void SetWSUSServerConfig(T_Config[] configAry)
        {
            T_Config[] ts = configAry[0].complexValues;
            // An empty update returns before anything is cleared or saved, so stored settings and
            // dictionaries stay as they were.
            if (ts == null || ts.Length == 0) return;

            // Clearing first makes the dictionaries reflect only this update; otherwise pairs from
            // earlier configurations would remain beside the new ones.
            LanguagesCollection.Clear();
            ProductsCollection.Clear();
            ClassificationsCollection.Clear();
            for (int I = 0; I < ts.Length; I++)
            {
                switch (ts[I].key1.ToLower())
                {
                    case SupportedProductsKey:
                        // GenerateCommaSeparated fills the matching dictionary as a side effect
                        // and returns null, so SupportedProducts, UpdateClassifications and
                        // UpdateLanguages are set to null and the pairs are read through the
                        // Get*Collection methods.
                        SupportedProducts = GenerateCommaSeparated(ts[I], "ProductID");
                        break;

                    case UpdateClassificationskey:
                        UpdateClassifications = GenerateCommaSeparated(ts[I], "ClassificationGUID");
                        break;

                    case DownloadApprovedOnWSUSKey:
                        DownloadApprovedOnWSUS = GetBoolean(ts[I].values[0], false);
                        break;

                    case DownloadExpressPackagesKey:
                        DownloadExpressPackages = GetBoolean(ts[I].values[0], false);
                        break;

                    case UpdateLanguagesKey:
                        UpdateLanguages = GenerateCommaSeparated(ts[I], "LanguageISO");
                        break;

                    // A non-empty start time turns SyncAutomatic on, an empty or null one turns it
                    // off, and the string is stored either way.
                    case FirstSyncStartTimeKey:
                        {
                            FirstSyncStartTime = ts[I].values[0];
                            if (!string.IsNullOrEmpty(ts[I].values[0]))
                            {
                                SyncAutomatic = true;
                            }
                            else
                            {
                                SyncAutomatic = false;
                            }
                        }
                        break;

                    case NoOfSyncsPerDayKey:
                        // Falls back to 1, not the current value, when the text is empty or not an
                        // integer, e.g. "two" gives 1 and "4" gives 4.
                        NoOfSyncsPerDay = GetNumeric(ts[I].values[0], 1);
                        break;

                    case PortKey:
                        // Unlike the sync count, an empty or unparsable port keeps the current
                        // Port.
                        Port = GetNumeric(ts[I].values[0], Port);
                        break;

                    case urlKey:
                        // Only the host part of the URL lands in IP; any port written in the URL
                        // is dropped, so Port comes only from the port entry.
                        IP = GetIPFromURL(ts[I].values[0], IP);
                        break;

                    case EnabledKey:
                        // Start or Stop runs as soon as this entry is read, before later entries
                        // in the same array are applied and before the final Save().
                        Enabled = GetBoolean(ts[I].values[0], Enabled);
                        if (Enabled)
                            WsusCommandsManager.Instance.Start();
                        else
                            WsusCommandsManager.Instance.Stop();
                        break;

                    case DownloadFromMicrosoftUpdateKey:
                        // The single-argument overload yields null for an empty value, so the
                        // setting becomes null rather than keeping its previous value.
                        DownloadFromMicrosoftUpdate = GetBoolean(ts[I].values[0]);
                        break;

                    default:
                        break;
                }
            }
            // Needed for Enabled, IP and Port, which were written above without a saving setter.
            Save();
        }

        private string GetIPFromURL(string URL, string CurrentValue)
        {
            string ip = CurrentValue;
            if (!string.IsNullOrEmpty(URL))
            {
                try
                {
                    URL = URL.Trim().ToLower().Replace("http://", "").Replace("https://", "");
                    if (URL.Contains(":"))
                    {
                        URL = URL.Substring(0, URL.IndexOf(":"));
                    }
                    if (URL.Contains("/"))
                    {
                        URL = URL.Substring(0, URL.IndexOf("/"));
                    }
                    ip = URL;
                }
                catch (Exception)
                {
                }
            }
            return ip;
        }
        /// <summary>
        /// Empty, null or non-integer text returns currentvalue; int.TryParse also rejects values
        /// beyond the int range, e.g. "99999999999".
        /// </summary>
        private int GetNumeric(string value, int currentvalue)
        {
            if (!string.IsNullOrEmpty(value))
            {
                int temp = 0;
                if (int.TryParse(value, out temp))
                {
                    return temp;
                }
                return currentvalue;
            }
            return currentvalue;
        }

        /// <summary>
        /// Any non-empty text other than "true" in any letter case gives false, e.g. "True" gives
        /// true while "yes" or "1" gives false; only empty or null keeps currentvalue.
        /// </summary>
        private bool GetBoolean(string value, bool currentvalue)
        {
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    currentvalue = true;
                }
                else
                {
                    currentvalue = false;
                }
            }
            return currentvalue;
        }
        /// <summary>
        /// Function overloading Required for DownloadFromMicrosoftUpdate to support "true, false and no value(null)" values
        /// </summary>
        private bool? GetBoolean(string value)
        {
            bool? currentvalue = null;
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    currentvalue = true;
                }
                else
                {
                    currentvalue = false;
                }
            }
            return currentvalue;
        }

        /// <summary>
        /// Splits each value at commas and stores only strings with exactly two parts as ID and
        /// state in the dictionary chosen by keyname, e.g. "abc,1" adds abc with state 1 while
        /// "abc" or "a,b,c" is skipped. The result is null in every case.
        /// </summary>
        private string GenerateCommaSeparated(T_Config configAry, string keyname)
        {
            string[] ts = configAry.values;
            if (ts == null || ts.Length == 0) return null;

            List<string> keyvalue = new List<string>();
            for (int I = 0; I < ts.Length; I++)
            {
                keyvalue.Clear();
                if (!string.IsNullOrEmpty(ts[I]))
                {
                    keyvalue.AddRange(ts[I].Split(','));
                    if (keyvalue.Count == 2)
                    {
                        switch (keyname)
                        {
                            case "ProductID":
                                SetProductsCollection(keyvalue[0], keyvalue[1]);
                                break;
                            case "ClassificationGUID":
                                SetClassificationsCollection(keyvalue[0], keyvalue[1]);
                                break;
                            case "LanguageISO":
                                SetLanguagesCollection(keyvalue[0], keyvalue[1]);
                                break;
                        }
                    }
                }
            }
            return null;
        }
    }
}
