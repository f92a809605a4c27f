// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// One computer group of the server.
    /// </summary>
    internal class ComputerTargetGroup : IComputerTargetGroup
    {
        public ComputerTargetGroup(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }

        public string Name
        {
            get
            {
                lock (UpdateServerData.Sync)
                {
                    return (string)UpdateServerData.Current.GetGroup(Id).Attribute("Name");
                }
            }
        }

        /// <summary>
        /// Null for "All Computers".
        /// </summary>
        public IComputerTargetGroup GetParentTargetGroup()
        {
            lock (UpdateServerData.Sync)
            {
                XElement parent = UpdateServerData.Current.GetGroup(Id).Parent;
                return parent.Name == "Group" ? new ComputerTargetGroup((Guid)parent.Attribute("Id")) : null;
            }
        }

        public ComputerTargetGroupCollection GetChildTargetGroups()
        {
            ComputerTargetGroupCollection children = new ComputerTargetGroupCollection();
            lock (UpdateServerData.Sync)
            {
                foreach (XElement child in UpdateServerData.Current.GetGroup(Id).Elements("Group"))
                {
                    children.Add(new ComputerTargetGroup((Guid)child.Attribute("Id")));
                }
            }
            return children;
        }

        /// <summary>
        /// The real group also offers a GetComputerTargets overload that takes includeSubgroups;
        /// this stub has only the parameterless form.
        /// </summary>
        public ComputerTargetCollection GetComputerTargets()
        {
            ComputerTargetCollection computers = new ComputerTargetCollection();
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                foreach (XElement computer in data.ComputersOf(data.GetGroup(Id)))
                {
                    computers.Add(new ComputerTarget((string)computer.Attribute("Id")));
                }
            }
            return computers;
        }

        public void AddComputerTarget(IComputerTarget computer)
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement group = data.GetGroup(Id);
                if (UpdateServerData.IsBuiltIn(group))
                {
                    throw new InvalidOperationException("Computers are not added to " + (string)group.Attribute("Name") + ".");
                }
                string computerId = (string)data.GetComputer(computer.Id).Attribute("Id");
                if (!group.Elements("Member").Any(m => string.Equals((string)m.Attribute("Computer"), computerId, StringComparison.OrdinalIgnoreCase)))
                {
                    group.Add(new XElement("Member", new XAttribute("Computer", computerId)));
                    data.Save();
                }
            }
        }

        public void RemoveComputerTarget(IComputerTarget computer)
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement group = data.GetGroup(Id);
                XElement member = group.Elements("Member").FirstOrDefault(m => string.Equals((string)m.Attribute("Computer"), computer.Id, StringComparison.OrdinalIgnoreCase));
                if (member == null)
                {
                    throw new WsusObjectNotFoundException("The computer " + computer.Id + " is not in the group " + (string)group.Attribute("Name") + ".");
                }
                member.Remove();
                data.Save();
            }
        }

        /// <summary>
        /// Deletes the group with its subgroups and the approvals made for them; their computers
        /// stay registered.
        /// </summary>
        public void Delete()
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement group = data.GetGroup(Id);
                if (UpdateServerData.IsBuiltIn(group))
                {
                    throw new InvalidOperationException("The group " + (string)group.Attribute("Name") + " cannot be deleted.");
                }
                var deleted = group.DescendantsAndSelf("Group").Select(g => (Guid)g.Attribute("Id")).ToList();
                data.Updates.Elements("Approval").Where(a => deleted.Contains((Guid)a.Attribute("Group"))).Remove();
                group.Remove();
                data.Save();
            }
        }
    }
}
