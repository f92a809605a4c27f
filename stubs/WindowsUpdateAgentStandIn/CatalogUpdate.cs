// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// An Update element. Attributes: UpdateID, RevisionNumber, Title, Type (Software, Driver),
    /// IsInstalled, IsDownloaded, EulaAccepted, MaxDownloadSize, LastDeploymentChangeTime,
    /// MsrcSeverity, DriverClass, the install behaviour attributes, and InstallHResult (a failure
    /// code the install of this update ends with). Child elements: Description, EulaText,
    /// UninstallationNotes, KB, MoreInfoUrl, Language, Superseded, Category, DownloadContent (Url
    /// attribute) and Update (a bundled update).
    /// </summary>
    internal class CatalogUpdate : IWindowsDriverUpdate2
    {
        internal const int FileNotFound = unchecked((int)0x80070002);

        private readonly UpdateCatalog _catalog;
        private readonly XElement _element;

        public CatalogUpdate(UpdateCatalog catalog, XElement element)
        {
            _catalog = catalog;
            _element = element;
        }

        public string Title
        {
            get { return (string)_element.Attribute("Title"); }
        }

        public string Description
        {
            get { return (string)_element.Element("Description"); }
        }

        public IUpdateIdentity Identity
        {
            get { return new CatalogIdentity((string)_element.Attribute("UpdateID"), (int?)_element.Attribute("RevisionNumber") ?? 1); }
        }

        public ICategoryCollection Categories
        {
            get { return new CategoryList(_element.Elements("Category").Select(e => (ICategory)new CatalogCategory(e))); }
        }

        public StringCollection KBArticleIDs
        {
            get { return Strings("KB"); }
        }

        public StringCollection MoreInfoUrls
        {
            get { return Strings("MoreInfoUrl"); }
        }

        public StringCollection Languages
        {
            get { return Strings("Language"); }
        }

        public StringCollection SupersededUpdateIDs
        {
            get { return Strings("Superseded"); }
        }

        public DateTime LastDeploymentChangeTime
        {
            get
            {
                string value = (string)_element.Attribute("LastDeploymentChangeTime");
                return string.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }

        public decimal MaxDownloadSize
        {
            get { return (decimal?)_element.Attribute("MaxDownloadSize") ?? 0m; }
        }

        public string EulaText
        {
            get { return (string)_element.Element("EulaText"); }
        }

        public bool EulaAccepted
        {
            // A missing EulaAccepted attribute counts as accepted here, whereas the real agent
            // reports the acceptance state it has recorded for the update.
            get { return (bool?)_element.Attribute("EulaAccepted") ?? true; }
        }

        /// <summary>
        /// The install deadline, or null when the update has none.
        /// </summary>
        public object Deadline
        {
            get
            {
                string value = (string)_element.Attribute("Deadline");
                return string.IsNullOrEmpty(value) ? null : (object)DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }

        public string MsrcSeverity
        {
            get { return (string)_element.Attribute("MsrcSeverity"); }
        }

        public string UninstallationNotes
        {
            get { return (string)_element.Element("UninstallationNotes"); }
        }

        public UpdateType Type
        {
            get { return (UpdateType)Enum.Parse(typeof(UpdateType), "ut" + ((string)_element.Attribute("Type") ?? "Software"), true); }
        }

        public string DriverClass
        {
            get { return (string)_element.Attribute("DriverClass"); }
        }

        public bool IsInstalled
        {
            get { return (bool?)_element.Attribute("IsInstalled") ?? false; }
        }

        /// <summary>
        /// An update with bundled updates is downloaded when all of them are.
        /// </summary>
        public bool IsDownloaded
        {
            get
            {
                var bundled = _element.Elements("Update").ToList();
                if (bundled.Count > 0)
                {
                    return bundled.All(b => new CatalogUpdate(_catalog, b).IsDownloaded);
                }
                return (bool?)_element.Attribute("IsDownloaded") ?? false;
            }
        }

        public IInstallationBehavior InstallationBehavior
        {
            get { return new CatalogBehavior(_element); }
        }

        public IUpdateDownloadContentCollection DownloadContents
        {
            get { return new UpdateDownloadContentList(_element.Elements("DownloadContent").Select(e => (IUpdateDownloadContent)new CatalogDownloadContent((string)e.Attribute("Url")))); }
        }

        public UpdateCollection BundledUpdates
        {
            get
            {
                var collection = new UpdateCollection();
                foreach (XElement bundled in _element.Elements("Update"))
                {
                    collection.Add(new CatalogUpdate(_catalog, bundled));
                }
                return collection;
            }
        }

        /// <summary>
        /// The code the install of this update fails with; 0 when it installs.
        /// </summary>
        internal int InstallHResult
        {
            get { return (int?)_element.Attribute("InstallHResult") ?? 0; }
        }

        public void AcceptEula()
        {
            lock (UpdateCatalog.Sync)
            {
                _element.SetAttributeValue("EulaAccepted", true);
                _catalog.Save();
            }
        }

        /// <summary>
        /// Every given file must exist; they are copied into the download cache and the update is
        /// marked downloaded.
        /// </summary>
        public void CopyToCache(StringCollection pFiles)
        {
            // The real agent copies into its own internal cache. This stub copies into a folder
            // named by the update ID under the catalog's cache directory, overwrites files of the
            // same name, and checks that every file exists before it copies any.
            string cache = Path.Combine(_catalog.DownloadCacheDirectory, Identity.UpdateID);
            foreach (string file in pFiles)
            {
                if (!File.Exists(file))
                {
                    throw new COMException("File not found: " + file, FileNotFound);
                }
            }
            Directory.CreateDirectory(cache);
            foreach (string file in pFiles)
            {
                File.Copy(file, Path.Combine(cache, Path.GetFileName(file)), true);
            }
            MarkDownloaded();
        }

        internal void MarkDownloaded()
        {
            lock (UpdateCatalog.Sync)
            {
                foreach (XElement bundled in _element.Elements("Update"))
                {
                    bundled.SetAttributeValue("IsDownloaded", true);
                }
                _element.SetAttributeValue("IsDownloaded", true);
                _catalog.Save();
            }
        }

        internal void MarkInstalled(OperationResultCode result, int hresult)
        {
            lock (UpdateCatalog.Sync)
            {
                if (result == OperationResultCode.orcSucceeded || result == OperationResultCode.orcSucceededWithErrors)
                {
                    _element.SetAttributeValue("IsInstalled", true);
                }
                _catalog.AddHistory(this, result, hresult);
                _catalog.Save();
            }
        }

        /// <summary>
        /// The value the search criteria name, as text: IsInstalled, IsDownloaded (0 or 1),
        /// UpdateID, RevisionNumber, Type, or any attribute of the element.
        /// </summary>
        internal string CriteriaValue(string name)
        {
            // The real agent evaluates search criteria itself. This stub compares text instead, so
            // a name with no matching case and no attribute of that name gives null.
            switch (name)
            {
                case "IsInstalled":
                    return IsInstalled ? "1" : "0";
                case "IsDownloaded":
                    return IsDownloaded ? "1" : "0";
                case "RevisionNumber":
                    return Identity.RevisionNumber.ToString(CultureInfo.InvariantCulture);
                case "Type":
                    return Type == UpdateType.utDriver ? "Driver" : "Software";
                default:
                    return (string)_element.Attribute(name);
            }
        }

        private StringCollection Strings(string name)
        {
            var collection = new StringCollection();
            foreach (XElement e in _element.Elements(name))
            {
                collection.Add(e.Value);
            }
            return collection;
        }
    }
}
