// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The update server of this machine, read from and written to the data file.
    /// </summary>
    internal class LocalUpdateServer : IUpdateServer
    {
        public IUpdateServerConfiguration GetConfiguration()
        {
            return new ServerConfiguration();
        }

        public ISubscription GetSubscription()
        {
            return new ServerSubscription();
        }

        public ICleanupManager GetCleanupManager()
        {
            return new CleanupManager();
        }

        public UpdateCollection GetUpdates()
        {
            return GetUpdates(new UpdateScope());
        }

        /// <summary>
        /// This stub filters only on the scope's arrival dates; the real server also applies the
        /// scope's other criteria, such as approval states and classifications.
        /// </summary>
        public UpdateCollection GetUpdates(UpdateScope searchScope)
        {
            UpdateCollection updates = new UpdateCollection();
            lock (UpdateServerData.Sync)
            {
                foreach (XElement update in UpdateServerData.Current.Updates)
                {
                    DateTime arrival = UpdateServerData.ParseDate(update.Attribute("ArrivalDate"));
                    if (arrival >= searchScope.FromArrivalDate.ToUniversalTime() && arrival <= searchScope.ToArrivalDate.ToUniversalTime())
                    {
                        updates.Add(new ServerUpdate((Guid)update.Attribute("Id")));
                    }
                }
            }
            return updates;
        }

        public IUpdate GetUpdate(UpdateRevisionId id)
        {
            if (id == null || id.UpdateId == Guid.Empty)
            {
                throw new WsusInvalidDataException("No update id given.");
            }
            lock (UpdateServerData.Sync)
            {
                XElement update = UpdateServerData.Current.GetUpdate(id.UpdateId);
                if (id.RevisionNumber != 0 && id.RevisionNumber != ((int?)update.Attribute("Revision") ?? 1))
                {
                    throw new WsusObjectNotFoundException("The update " + id.UpdateId + " has no revision " + id.RevisionNumber + ".");
                }
            }
            return new ServerUpdate(id.UpdateId);
        }

        public ComputerTargetGroupCollection GetComputerTargetGroups()
        {
            ComputerTargetGroupCollection groups = new ComputerTargetGroupCollection();
            lock (UpdateServerData.Sync)
            {
                foreach (XElement group in UpdateServerData.Current.Groups)
                {
                    groups.Add(new ComputerTargetGroup((Guid)group.Attribute("Id")));
                }
            }
            return groups;
        }

        /// <summary>
        /// Group names are unique on the whole server.
        /// </summary>
        public IComputerTargetGroup CreateComputerTargetGroup(string name, IComputerTargetGroup parentGroup)
        {
            if (string.IsNullOrEmpty(name) || parentGroup == null)
            {
                throw new WsusInvalidDataException("A computer group needs a name and a parent group.");
            }
            Guid id = Guid.NewGuid();
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement parent = data.GetGroup(((ComputerTargetGroup)parentGroup).Id);
                if ((string)parent.Attribute("Name") == UpdateServerData.UnassignedComputers)
                {
                    throw new WsusInvalidDataException("No group can be created under " + UpdateServerData.UnassignedComputers + ".");
                }
                if (data.Groups.Any(g => string.Equals((string)g.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new WsusObjectAlreadyExistsException("A group with that name already exists: " + name);
                }
                parent.Add(new XElement("Group", new XAttribute("Id", id), new XAttribute("Name", name)));
                data.Save();
            }
            return new ComputerTargetGroup(id);
        }

        public IComputerTarget GetComputerTarget(string id)
        {
            lock (UpdateServerData.Sync)
            {
                return new ComputerTarget((string)UpdateServerData.Current.GetComputer(id).Attribute("Id"));
            }
        }

        public ComputerTargetCollection GetComputerTargets()
        {
            ComputerTargetCollection computers = new ComputerTargetCollection();
            lock (UpdateServerData.Sync)
            {
                foreach (XElement computer in UpdateServerData.Current.Computers)
                {
                    computers.Add(new ComputerTarget((string)computer.Attribute("Id")));
                }
            }
            return computers;
        }

        /// <summary>
        /// Adds a computer under its full domain name, with a new id; it starts unassigned.
        /// </summary>
        public IComputerTarget RegisterComputer(string fullDomainName)
        {
            if (string.IsNullOrEmpty(fullDomainName))
            {
                throw new WsusInvalidDataException("A computer needs a name.");
            }
            string id = Guid.NewGuid().ToString();
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                if (data.Computers.Any(c => string.Equals((string)c.Attribute("FullDomainName"), fullDomainName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new WsusObjectAlreadyExistsException("The computer " + fullDomainName + " is already registered.");
                }
                data.Root.Add(new XElement("Computer", new XAttribute("Id", id), new XAttribute("FullDomainName", fullDomainName),
                    new XAttribute("LastReportedStatusTime", UpdateServerData.FormatDate(DateTime.UtcNow))));
                data.Save();
            }
            return new ComputerTarget(id);
        }

        public UpdateCategoryCollection GetUpdateCategories()
        {
            UpdateCategoryCollection categories = new UpdateCategoryCollection();
            lock (UpdateServerData.Sync)
            {
                foreach (XElement category in UpdateServerData.Current.Root.Elements("Category"))
                {
                    categories.Add(new UpdateCategory((Guid)category.Attribute("Id"), (string)category.Attribute("Title")));
                }
            }
            return categories;
        }

        public IUpdateCategory GetUpdateCategory(Guid id)
        {
            IUpdateCategory category = GetUpdateCategories().FirstOrDefault(c => c.Id == id);
            if (category == null)
            {
                throw new WsusObjectNotFoundException("The product " + id + " is not on the server.");
            }
            return category;
        }

        public UpdateClassificationCollection GetUpdateClassifications()
        {
            UpdateClassificationCollection classifications = new UpdateClassificationCollection();
            lock (UpdateServerData.Sync)
            {
                foreach (XElement classification in UpdateServerData.Current.Root.Elements("Classification"))
                {
                    classifications.Add(new UpdateClassification((Guid)classification.Attribute("Id"), (string)classification.Attribute("Title")));
                }
            }
            return classifications;
        }

        public IUpdateClassification GetUpdateClassification(Guid id)
        {
            IUpdateClassification classification = GetUpdateClassifications().FirstOrDefault(c => c.Id == id);
            if (classification == null)
            {
                throw new WsusObjectNotFoundException("The classification " + id + " is not on the server.");
            }
            return classification;
        }
    }
}
