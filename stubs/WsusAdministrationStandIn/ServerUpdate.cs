// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// One update of the server, read from the data file on every call.
    /// </summary>
    internal class ServerUpdate : IUpdate
    {
        private readonly Guid _id;

        public ServerUpdate(Guid id)
        {
            _id = id;
        }

        private T Read<T>(Func<XElement, UpdateServerData, T> read)
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                return read(data.GetUpdate(_id), data);
            }
        }

        private static StringCollection Strings(XElement update, string name)
        {
            StringCollection strings = new StringCollection();
            strings.AddRange(update.Elements(name).Select(e => (string)e).ToArray());
            return strings;
        }

        public UpdateRevisionId Id
        {
            get { return Read((u, d) => new UpdateRevisionId(_id, (int?)u.Attribute("Revision") ?? 1)); }
        }

        public string Title
        {
            get { return Read((u, d) => (string)u.Attribute("Title")); }
        }

        public string Description
        {
            get { return Read((u, d) => (string)u.Element("Description")); }
        }

        public MsrcSeverity MsrcSeverity
        {
            get { return Read((u, d) => UpdateServerData.ParseEnum(u.Attribute("MsrcSeverity"), MsrcSeverity.Unspecified)); }
        }

        public DateTime CreationDate
        {
            get { return Read((u, d) => UpdateServerData.ParseDate(u.Attribute("CreationDate"))); }
        }

        public string UpdateClassificationTitle
        {
            get
            {
                return Read((u, d) => d.Root.Elements("Classification")
                    .Where(c => (string)c.Attribute("Id") == (string)u.Attribute("Classification"))
                    .Select(c => (string)c.Attribute("Title")).FirstOrDefault());
            }
        }

        public StringCollection AdditionalInformationUrls
        {
            get { return Read((u, d) => Strings(u, "InfoUrl")); }
        }

        public StringCollection KnowledgebaseArticles
        {
            get { return Read((u, d) => Strings(u, "KB")); }
        }

        public StringCollection ProductTitles
        {
            get { return Read((u, d) => Strings(u, "Product")); }
        }

        public UninstallationBehavior UninstallationBehavior
        {
            get { return Read((u, d) => new UninstallationBehavior((bool?)u.Attribute("UninstallSupported") ?? false)); }
        }

        public InstallationBehavior InstallationBehavior
        {
            get
            {
                return Read((u, d) => new InstallationBehavior((bool?)u.Attribute("CanRequestUserInput") ?? false,
                    UpdateServerData.ParseEnum(u.Attribute("RebootBehavior"), InstallationRebootBehavior.NeverReboots),
                    UpdateServerData.ParseEnum(u.Attribute("Impact"), InstallationImpact.Normal)));
            }
        }

        /// <summary>
        /// True when another update of the server supersedes this one.
        /// </summary>
        public bool IsSuperseded
        {
            get { return Read((u, d) => d.Updates.Any(o => o.Elements("Supersedes").Any(s => (Guid)s.Attribute("Id") == _id))); }
        }

        public bool HasLicenseAgreement
        {
            get { return Read((u, d) => u.Element("License") != null); }
        }

        public bool RequiresLicenseAgreementAcceptance
        {
            get { return Read((u, d) => u.Element("License") != null && !((bool?)u.Attribute("LicenseAccepted") ?? false)); }
        }

        public LicenseAgreement GetLicenseAgreement()
        {
            return Read((u, d) =>
            {
                if (u.Element("License") == null)
                {
                    throw new WsusObjectNotFoundException("The update " + _id + " has no licence agreement.");
                }
                return new LicenseAgreement((string)u.Element("License"));
            });
        }

        public void AcceptLicenseAgreement()
        {
            Change(u => u.SetAttributeValue("LicenseAccepted", true));
        }

        public StringCollection GetSupportedUpdateLanguages()
        {
            return Read((u, d) => Strings(u, "Language"));
        }

        public UpdateCollection GetRelatedUpdates(UpdateRelationship relationship)
        {
            UpdateCollection related = new UpdateCollection();
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement update = data.GetUpdate(_id);
                if (relationship == UpdateRelationship.UpdatesSupersededByThisUpdate)
                {
                    foreach (XElement superseded in update.Elements("Supersedes"))
                    {
                        if (data.FindUpdate((Guid)superseded.Attribute("Id")) != null)
                        {
                            related.Add(new ServerUpdate((Guid)superseded.Attribute("Id")));
                        }
                    }
                }
                else
                {
                    foreach (XElement superseding in data.Updates.Where(o => o.Elements("Supersedes").Any(s => (Guid)s.Attribute("Id") == _id)))
                    {
                        related.Add(new ServerUpdate((Guid)superseding.Attribute("Id")));
                    }
                }
            }
            return related;
        }

        /// <summary>
        /// Both Approve overloads in this stub return nothing, while the real IUpdate.Approve
        /// returns the IUpdateApproval it creates, so callers cannot read the approval back from
        /// the call.
        /// </summary>
        public void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup)
        {
            Approve(action, targetGroup, DateTime.MinValue);
        }

        /// <summary>
        /// Replaces the approval the group had for this update; a declined update is declined no
        /// longer. An install approval needs the licence accepted first.
        /// </summary>
        public void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup, DateTime deadline)
        {
            if (targetGroup == null)
            {
                throw new WsusInvalidDataException("An approval needs a computer group.");
            }
            Guid groupId = ((ComputerTargetGroup)targetGroup).Id;
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                XElement update = data.GetUpdate(_id);
                data.GetGroup(groupId);
                if (action == UpdateApprovalAction.Install && update.Element("License") != null && !((bool?)update.Attribute("LicenseAccepted") ?? false))
                {
                    throw new InvalidOperationException("The licence agreement of " + (string)update.Attribute("Title") + " must be accepted before it is approved for install.");
                }
                update.Elements("Approval").Where(a => (Guid)a.Attribute("Group") == groupId).Remove();
                XElement approval = new XElement("Approval", new XAttribute("Group", groupId), new XAttribute("Action", action));
                if (deadline > DateTime.MinValue)
                {
                    approval.SetAttributeValue("Deadline", UpdateServerData.FormatDate(deadline));
                }
                update.Add(approval);
                update.SetAttributeValue("Declined", null);
                data.Save();
            }
        }

        /// <summary>
        /// Declining drops every approval of the update.
        /// </summary>
        public void Decline()
        {
            Change(u =>
            {
                u.Elements("Approval").Remove();
                u.SetAttributeValue("Declined", true);
            });
        }

        private void Change(Action<XElement> change)
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                change(data.GetUpdate(_id));
                data.Save();
            }
        }
    }
}
