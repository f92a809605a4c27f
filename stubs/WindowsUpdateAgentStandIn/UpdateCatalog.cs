// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// The update catalog file: the services, the updates (an Update inside an Update is one of
    /// its bundled updates) and the install history. Its path is the WUA_CATALOG_FILE environment
    /// variable, else the WindowsUpdateCatalog app setting, else WindowsUpdateCatalog.xml beside
    /// this assembly. A missing file is an empty catalog. The file is read again when it changed
    /// on disk, and written back on every download, install or history change.
    /// </summary>
    internal class UpdateCatalog
    {
        internal static readonly object Sync = new object();
        private static UpdateCatalog _current;

        private readonly string _path;
        private DateTime _loadedWriteTime;
        private readonly XDocument _document;

        private UpdateCatalog(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                _loadedWriteTime = File.GetLastWriteTimeUtc(path);
                _document = XDocument.Load(path);
            }
            else
            {
                _document = new XDocument(new XElement("UpdateCatalog"));
            }
        }

        public static string CatalogPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WUA_CATALOG_FILE");
                if (string.IsNullOrEmpty(path))
                {
                    path = ConfigurationManager.AppSettings["WindowsUpdateCatalog"];
                }
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetDirectoryName(typeof(UpdateCatalog).Assembly.Location), "WindowsUpdateCatalog.xml");
                }
                return path;
            }
        }

        /// <summary>
        /// The catalog as it is on disk now. Callers hold Sync while they use it.
        /// </summary>
        public static UpdateCatalog Current
        {
            get
            {
                string path = CatalogPath;
                DateTime writeTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (_current == null || _current._path != path || _current._loadedWriteTime != writeTime)
                {
                    _current = new UpdateCatalog(path);
                }
                return _current;
            }
        }

        public string AgentVersion
        {
            get { return (string)_document.Root.Attribute("AgentVersion") ?? typeof(UpdateCatalog).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// Set by an install that needs a reboot.
        /// </summary>
        public bool RebootPending
        {
            get { return (bool?)_document.Root.Attribute("RebootPending") ?? false; }
            set { _document.Root.SetAttributeValue("RebootPending", value); }
        }

        public IEnumerable<IUpdateService> Services
        {
            get { return _document.Root.Elements("Service").Select(e => (IUpdateService)new CatalogService(e)); }
        }

        /// <summary>
        /// The top-level updates; bundled ones are reached through their parent.
        /// </summary>
        public IEnumerable<CatalogUpdate> Updates
        {
            get { return _document.Root.Elements("Update").Select(e => new CatalogUpdate(this, e)); }
        }

        /// <summary>
        /// History, newest first.
        /// </summary>
        public List<IUpdateHistoryEntry> History
        {
            get
            {
                return _document.Root.Elements("History").Select(e => (IUpdateHistoryEntry)new CatalogHistoryEntry(e))
                    .OrderByDescending(h => h.Date).ToList();
            }
        }

        public void AddHistory(IUpdate update, OperationResultCode result, int hresult)
        {
            _document.Root.Add(new XElement("History",
                new XAttribute("UpdateID", update.Identity.UpdateID),
                new XAttribute("RevisionNumber", update.Identity.RevisionNumber),
                new XAttribute("Title", update.Title ?? string.Empty),
                new XAttribute("Date", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("ResultCode", result.ToString().Substring(3)),
                new XAttribute("HResult", hresult)));
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            _document.Save(_path);
            _loadedWriteTime = File.GetLastWriteTimeUtc(_path);
        }

        /// <summary>
        /// Where downloaded update files are kept: a folder beside the catalog file.
        /// </summary>
        public string DownloadCacheDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path)), "WindowsUpdateCache"); }
        }
    }
}
