// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The update server data file. Its path is the UPDATE_SERVER_FILE environment variable, else
    /// the UpdateServerData app setting, else UpdateServer.xml beside this assembly; no file means
    /// no update server on this machine. The root element UpdateServer has Port (default 80),
    /// UseSsl, State (Ready or Busy), LastSyncStart and LastSyncEnd (UTC) and holds:
    /// Configuration (the server settings as attributes, Language children), Subscription
    /// (SynchronizeAutomatically, TimeOfDay, SynchronizationsPerDay; Category and Classification
    /// children naming the synchronized ones by Id), Category and Classification (Id, Title),
    /// Group (Id, Name; nested Group children, Member children with a Computer Id; the top one is
    /// "All Computers", holding "Unassigned Computers"), Computer (Id, FullDomainName,
    /// LastReportedStatusTime; Status children with UpdateId and State) and Update (Id, Revision,
    /// Title, Classification, ArrivalDate, CreationDate, MsrcSeverity, Declined, Expired,
    /// UninstallSupported, CanRequestUserInput, RebootBehavior, Impact, LicenseAccepted,
    /// ContentSize, ContentStored; children Description, KB, InfoUrl, Product, Language,
    /// Supersedes (Id), License (its text), Approval (Group, Action, Deadline) and OldRevision).
    /// The file is read again when it changed on disk and written back by every change.
    /// </summary>
    internal class UpdateServerData
    {
        internal const string AllComputers = "All Computers";
        internal const string UnassignedComputers = "Unassigned Computers";

        internal static readonly object Sync = new object();
        private static UpdateServerData _current;

        private readonly string _path;
        private DateTime _loadedWriteTime;
        private readonly XDocument _document;

        private UpdateServerData(string path)
        {
            _path = path;
            _loadedWriteTime = File.GetLastWriteTimeUtc(path);
            _document = XDocument.Load(path);
        }

        public static string DataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UPDATE_SERVER_FILE");
                if (string.IsNullOrEmpty(path))
                {
                    path = ConfigurationManager.AppSettings["UpdateServerData"];
                }
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetDirectoryName(typeof(UpdateServerData).Assembly.Location), "UpdateServer.xml");
                }
                return path;
            }
        }

        /// <summary>
        /// The data as it is on disk now. Callers hold Sync while they use it.
        /// </summary>
        public static UpdateServerData Current
        {
            get
            {
                string path = DataPath;
                if (!File.Exists(path))
                {
                    throw new WebException("Unable to connect to the update server: there is no update server on this machine.");
                }
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                if (_current == null || _current._path != path || _current._loadedWriteTime != writeTime)
                {
                    _current = new UpdateServerData(path);
                    if (_current.EnsureBuiltInGroups())
                    {
                        _current.Save();
                    }
                }
                return _current;
            }
        }

        public XElement Root
        {
            get { return _document.Root; }
        }

        public int Port
        {
            get { return (int?)Root.Attribute("Port") ?? 80; }
        }

        public bool UseSsl
        {
            get { return (bool?)Root.Attribute("UseSsl") ?? false; }
        }

        public UpdateServerConfigurationState State
        {
            get { return ParseEnum(Root.Attribute("State"), UpdateServerConfigurationState.Ready); }
        }

        public XElement Configuration
        {
            get { return Child(Root, "Configuration"); }
        }

        public XElement Subscription
        {
            get { return Child(Root, "Subscription"); }
        }

        public IEnumerable<XElement> Updates
        {
            get { return Root.Elements("Update"); }
        }

        public IEnumerable<XElement> Computers
        {
            get { return Root.Elements("Computer"); }
        }

        public IEnumerable<XElement> Groups
        {
            get { return Root.Descendants("Group"); }
        }

        public XElement AllComputersGroup
        {
            get { return Root.Elements("Group").First(g => (string)g.Attribute("Name") == AllComputers); }
        }

        public XElement FindUpdate(Guid id)
        {
            return Updates.FirstOrDefault(u => (Guid)u.Attribute("Id") == id);
        }

        public XElement FindGroup(Guid id)
        {
            return Groups.FirstOrDefault(g => (Guid)g.Attribute("Id") == id);
        }

        public XElement FindComputer(string id)
        {
            return Computers.FirstOrDefault(c => string.Equals((string)c.Attribute("Id"), id, StringComparison.OrdinalIgnoreCase));
        }

        public XElement GetUpdate(Guid id)
        {
            XElement update = FindUpdate(id);
            if (update == null)
            {
                throw new WsusObjectNotFoundException("The update " + id + " is not on the server.");
            }
            return update;
        }

        public XElement GetGroup(Guid id)
        {
            XElement group = FindGroup(id);
            if (group == null)
            {
                throw new WsusObjectNotFoundException("The computer group " + id + " is not on the server.");
            }
            return group;
        }

        public XElement GetComputer(string id)
        {
            XElement computer = FindComputer(id);
            if (computer == null)
            {
                throw new WsusObjectNotFoundException("The computer " + id + " is not registered with the server.");
            }
            return computer;
        }

        /// <summary>
        /// The computers one computer group lists: every computer for "All Computers", the
        /// computers of no other group for "Unassigned Computers", else its members.
        /// </summary>
        public IEnumerable<XElement> ComputersOf(XElement group)
        {
            string name = (string)group.Attribute("Name");
            if (name == AllComputers)
            {
                return Computers.ToList();
            }
            if (name == UnassignedComputers)
            {
                HashSet<string> assigned = new HashSet<string>(Groups.Elements("Member").Select(m => ((string)m.Attribute("Computer")).ToLowerInvariant()));
                return Computers.Where(c => !assigned.Contains(((string)c.Attribute("Id")).ToLowerInvariant())).ToList();
            }
            return group.Elements("Member").Select(m => FindComputer((string)m.Attribute("Computer"))).Where(c => c != null).ToList();
        }

        public static bool IsBuiltIn(XElement group)
        {
            string name = (string)group.Attribute("Name");
            return name == AllComputers || name == UnassignedComputers;
        }

        public void Save()
        {
            _document.Save(_path);
            _loadedWriteTime = File.GetLastWriteTimeUtc(_path);
        }

        public static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }

        public static T ParseEnum<T>(XAttribute attribute, T defaultValue) where T : struct
        {
            T value;
            return attribute != null && Enum.TryParse((string)attribute, true, out value) ? value : defaultValue;
        }

        public static DateTime ParseDate(XAttribute attribute)
        {
            return attribute == null ? DateTime.MinValue
                : DateTime.Parse((string)attribute, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public static string FormatDate(DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds the two groups every server has when the file lacks them; true when it added one.
        /// </summary>
        private bool EnsureBuiltInGroups()
        {
            bool added = false;
            XElement all = Root.Elements("Group").FirstOrDefault(g => (string)g.Attribute("Name") == AllComputers);
            if (all == null)
            {
                all = new XElement("Group", new XAttribute("Id", Guid.NewGuid()), new XAttribute("Name", AllComputers));
                Root.Add(all);
                added = true;
            }
            if (!all.Elements("Group").Any(g => (string)g.Attribute("Name") == UnassignedComputers))
            {
                all.Add(new XElement("Group", new XAttribute("Id", Guid.NewGuid()), new XAttribute("Name", UnassignedComputers)));
                added = true;
            }
            return added;
        }
    }
}
