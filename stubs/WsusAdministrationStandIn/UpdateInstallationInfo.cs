// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    internal class UpdateInstallationInfo : IUpdateInstallationInfo
    {
        public UpdateInstallationInfo(Guid updateId, UpdateInstallationState state)
        {
            UpdateId = updateId;
            UpdateInstallationState = state;
        }

        public Guid UpdateId { get; private set; }

        public UpdateInstallationState UpdateInstallationState { get; private set; }
    }
}
