// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// One computer registered with the server.
    /// </summary>
    internal class ComputerTarget : IComputerTarget
    {
        public ComputerTarget(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public string FullDomainName
        {
            get
            {
                lock (UpdateServerData.Sync)
                {
                    return (string)UpdateServerData.Current.GetComputer(Id).Attribute("FullDomainName");
                }
            }
        }

        /// <summary>
        /// The state the computer last reported for each update of the server.
        /// </summary>
        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate()
        {
            UpdateInstallationInfoCollection infos = new UpdateInstallationInfoCollection();
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                foreach (XElement status in data.GetComputer(Id).Elements("Status"))
                {
                    Guid updateId = (Guid)status.Attribute("UpdateId");
                    if (data.FindUpdate(updateId) != null)
                    {
                        infos.Add(new UpdateInstallationInfo(updateId, UpdateServerData.ParseEnum(status.Attribute("State"), UpdateInstallationState.Unknown)));
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// Unregisters the computer and takes it out of every group.
        /// </summary>
        public void Delete()
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                data.GetComputer(Id).Remove();
                data.Groups.Elements("Member").Where(m => string.Equals((string)m.Attribute("Computer"), Id, StringComparison.OrdinalIgnoreCase)).Remove();
                data.Save();
            }
        }
    }
}
