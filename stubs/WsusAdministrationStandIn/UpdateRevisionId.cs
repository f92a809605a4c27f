// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Names one revision of an update; revision number 0 names the latest revision.
    /// </summary>
    public class UpdateRevisionId
    {
        public UpdateRevisionId(Guid updateId, int revisionNumber)
        {
            UpdateId = updateId;
            RevisionNumber = revisionNumber;
        }

        public Guid UpdateId { get; private set; }

        public int RevisionNumber { get; private set; }
    }
}
